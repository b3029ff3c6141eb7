/*
 * Bindable status bar contract: read-only strings for connection, antenna, GNSS, hotspot and
 * velocity, with GnssFixLevel a string here rather than an int. It adds settable project and
 * profile names, each with a flag that shows it.
 */
using System.ComponentModel;

namespace RalroNex.ViewModels.Interfaces
{
    public interface IStatusbarViewModel : INotifyPropertyChanged
    {
        string ConnectedImage { get; }
        string AntennaModel { get; }
        string GnssStatusImage { get; }
        string HotspotStatus { get; }
        string GnssFixLevel { get; }
        string VelocityValue { get; }
        string ProjectName { get; set; }
        string ProfileName { get; set; }
        bool ShowProjectName { get; set; }
        bool ShowProfileName { get; set; }

        void UpdateVelocityUI();
    }
}
