/*
 * Bindable antenna status contract covering connection, model, voltage with a low flag, two
 * battery status strings, GNSS image and fix level, and hotspot state. TryConnect is its only
 * action, and GetBatteryStatus takes a slot number.
 */
using System.ComponentModel;

using RalroNex.Models;

namespace RalroNex.ViewModels.Interfaces
{
    public interface IAntennaStatusViewModel : INotifyPropertyChanged
    {
        bool Connected { get; }
        string ConnectedImage { get; }
        string AntennaModel { get; set; }
        string AntennaVoltage { get; }

        string Battery0Status { get; }
        string Battery1Status { get; }
        bool IsAntennaVoltageLow { get; }
        
        string GnssStatusImage { get; }
        int GnssFixLevel { get; }

        string HotspotStatus { get; }

        void TryConnect();

        BatteryStatus GetBatteryStatus(int slot);
        string GetGnssStatus();
    }
}
