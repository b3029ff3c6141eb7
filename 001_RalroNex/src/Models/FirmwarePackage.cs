/*
 * Pairs a firmware package name and path with its parsed configuration.
 */
namespace RalroNex.Models
{
    public class FirmwarePackage
    {
        public string FirmwarePackageName { get; set; }
        public string FirmwarePackagePath { get; set; }
        public FirmwareConfig FirmwareConfigItem { get; set; }
    }
}
