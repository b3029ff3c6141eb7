/*
 * One firmware entry in a firmware config JSON: its unit, the required and available version
 * strings, and the firmware filename.
 */
using System.Text.Json.Serialization;

namespace RalroNex.Models
{
    public class Firmware
    {
        [JsonPropertyName("unit")]
        public string Unit { get; set; }
        [JsonPropertyName("requiredFirmwareVersion")]
        public string RequiredFirmwareVersion { get; set; }
        [JsonPropertyName("firmwareVersion")]
        public string FirmwareVersion { get; set; }
        [JsonPropertyName("firmwareVersionFilename")]
        public string FirmwareVersionFilename { get; set; }
    }
}
