/*
 * Declares the Android Bluetooth contract: listing paired devices, connecting by device name,
 * connection state, system time, Wi-Fi IP and NMEA data.
 */
using RalroNex.Services.Utils;
using System;
using System.Collections.Generic;

public interface IBluetoothServiceAndroid
{
    long GetSystemTime();
    string GetWifiIp();
    bool Reconnect();
    /// <summary>
    /// Because the list is passed by ref, an implementation may replace the caller's list, not only
    /// fill it.
    /// </summary>
    bool GetPairedDevices(ref List<String> blueToothDevices);
    bool Connect(string deviceName);
    bool Disconnect();
    bool IsConnecting();
    bool IsConnected();
    string GetDeviceName();
    List<TimeGgaData> GetNmeaStrings();
}
