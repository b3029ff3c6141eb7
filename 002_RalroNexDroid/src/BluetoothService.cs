/*
 * Routes every IBluetoothService call to one of two backends, a real device backend or an emulated
 * one. The app reaches it through the Xamarin.Forms dependency registration. The device backend is
 * active from construction until Connect picks a backend by device name. All later calls go to
 * whichever backend Connect chose. GetNmeaStrings only passes on NMEA entries whose timestamps it
 * has not returned since the last Disconnect, so callers can poll it repeatedly without
 * duplicates.
 */
using Android.Bluetooth;
using Android.Media;
using System.Collections.Generic;
using RalroNex.Interfaces;
using RalroNex.Droid;
using RalroNex.Models;
using System.Linq;

[assembly:Xamarin.Forms.Dependency(typeof(BluetoothService))]
namespace RalroNex.Droid
{    
    //marked as a service to allow Xamarin.Forms.Dependancy to handle services globally
    [Android.App.Service]
    public class BluetoothService : IBluetoothService
    {
        /// <summary>
        /// Current backend; reassigned on each Connect and read by every forwarding method.
        /// </summary>
        private IBluetoothServiceAndroid _bluetoothService;
        private readonly BluetoothServiceDevice _bluetoothServiceDevice = new BluetoothServiceDevice();
        private readonly BluetoothServiceEmulated _bluetoothServiceEmulated = new BluetoothServiceEmulated();
        /// <summary>
        /// Tick counts of every entry already returned by GetNmeaStrings; it grows until Disconnect
        /// clears it.
        /// </summary>
        private readonly HashSet<long> _oldPositionTimeStamps = new HashSet<long>();

        public BluetoothService()
        {
            _bluetoothService = _bluetoothServiceDevice;
        }
        
        public bool Connect(string deviceName)
        {
            // Only names that the emulated backend itself lists select it; any other name,
            // including null, goes to the real device.
            if (_bluetoothServiceEmulated.GetDeviceNames().Contains(deviceName))
            {
                _bluetoothService = _bluetoothServiceEmulated;
            }
            else
            {
                _bluetoothService = _bluetoothServiceDevice;
            }

            return _bluetoothService.Connect(deviceName);
        }

        public bool Disconnect()
        {
            // Clearing before disconnecting lets entries with earlier timestamps be returned again
            // after a new connection.
            _oldPositionTimeStamps.Clear();

            return _bluetoothService.Disconnect();
        }

        public string GetDeviceName()
        {
            return _bluetoothService.GetDeviceName();
        }

        public List<Services.Utils.TimeGgaData> GetNmeaStrings()
        {
            var nmeaStrings = _bluetoothService.GetNmeaStrings();
            var newStrings = new List<Services.Utils.TimeGgaData>();

            for (var n = 0; n < nmeaStrings.Count; n++)
            {
                // Entries are keyed by timestamp ticks alone. If two entries share ticks 1000,
                // only the first is returned, and the second is dropped as already seen.
                var ticks = nmeaStrings[n].TimeStamp.Ticks;

                if (_oldPositionTimeStamps.Contains(ticks))
                {
                    continue;
                }
                else
                {
                    newStrings.Add(nmeaStrings[n]);
                    _oldPositionTimeStamps.Add(ticks);
                }

            }

            return newStrings;
        }

        public bool GetPairedDevices(ref List<string> blueToothDevices)
        {
            var ret = _bluetoothServiceDevice.GetPairedDevices(ref blueToothDevices);

            // In developers mode, the same list also goes to the emulated backend. The return
            // value still comes only from the real device lookup.
            if (Globals.DevelopersMode)
            {
                _bluetoothServiceEmulated.GetPairedDevices(ref blueToothDevices);
            }

            return ret;
        }

        public long GetSystemTime()
        {
            return _bluetoothService.GetSystemTime();
        }

        public string GetWifiIp()
        {
            return _bluetoothService.GetWifiIp();
        }

        public bool IsConnected()
        {
            return _bluetoothService.IsConnected();
        }

        public bool IsConnecting()
        {
            return _bluetoothService.IsConnecting();
        }

        public bool Reconnect()
        {
            return _bluetoothService.Reconnect();
        }
    }
}
