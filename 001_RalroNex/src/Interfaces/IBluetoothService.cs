#nullable enable

using System.Collections.Generic;
using RalroNex.Services.Utils;

namespace RalroNex.Interfaces
{
    /// <summary>
    /// Provide access to the functions that the BT connection with Viking supports
    /// </summary>
    public interface IBluetoothService
    {
        long GetSystemTime();
        string GetWifiIp();
        bool Reconnect();
        /// <summary>
        /// Fills the caller's list by ref. The bool reports success.
        /// </summary>
        bool GetPairedDevices(ref List<string> blueToothDevices);
        bool Connect(string deviceName);
        bool Disconnect();
        bool IsConnecting();
        bool IsConnected();
        string GetDeviceName();
        /// <summary>
        /// Returns the NMEA data collected so far, each entry with its time.
        /// </summary>
        List<TimeGgaData> GetNmeaStrings();
    }
}
