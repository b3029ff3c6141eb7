/*
 * Bindable contract for about information, with each value a settable string: antenna firmware,
 * serial, sampling frequency, separation, samples and delay adjustment.
 */
using System.ComponentModel;

namespace RalroNex.ViewModels.Interfaces
{
    public interface IAboutInfoViewModel : INotifyPropertyChanged
    {
        string AntennaFirmware { get; set; }
        string AntennaFirmwareFullVersion { get; set; }
        string AntennaSerial { get; set; }
        string SamplingFreq { get; set; }
        string AntennaSeparation { get; set; }
        string USASamples { get; set; }
        string DelayAdjustment { get; set; }
    }
}
