/*
 * Stands in for real receivers with two named emulated devices. Connect picks one of them by name
 * and records the connect time and its fix value; there is no thread. Each GetNmeaStrings call
 * works out how many 200 ms steps have passed since Connect, adds one sentence for each step not
 * yet made (at most the last 20), trims the list to 20 and returns a copy. Each sentence places
 * the device along the fixed heading at that step's elapsed time and formats it as GGA with a
 * checksum.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RalroNex.Services.Utils;
using RalroNex.Utils;

namespace RalroNex.Droid
{
    /// <summary>
    /// GNSS receivers without hardware, for developers: each emulated device walks east at 1 m/s
    /// from a fixed start position and reports a GGA sentence every 200 ms with its own fix
    /// quality. The sentences are computed from the time since Connect when they are asked for;
    /// like a real receiver, the newest ones are kept.
    /// </summary>
    public class BluetoothServiceEmulated : IBluetoothServiceAndroid
    {
        /// <summary>
        /// Fix is written into the fix-quality field of each GGA sentence.
        /// </summary>
        private static readonly (string Name, int Fix)[] Devices =
        {
            ("Emulated GNSS", 1),
            ("Emulated RTK GNSS", 4),
        };

        private const double StartLatitude = 55.0;
        private const double StartLongitude = 13.0;
        private const double HeadingDegrees = 90;
        private const double SpeedMetersPerSecond = 1.0;
        private const double AltitudeMeters = 25.0;
        /// <summary>
        /// 200 ms is 2,000,000 ticks.
        /// </summary>
        private const long StepTicks = 200 * TimeSpan.TicksPerMillisecond;
        private const int MaxKeptSentences = 20;

        private readonly object _lock = new object();
        private readonly List<TimeGgaData> _nmeaStrings = new List<TimeGgaData>();
        private string _deviceName = "";
        private int _fix;
        private DateTime _connectedAt;
        /// <summary>
        /// -1 means no step has been made yet, so the first call starts at step 0.
        /// </summary>
        private long _lastStep = -1;
        private bool _connected;

        public List<string> GetDeviceNames()
        {
            return Devices.Select(d => d.Name).ToList();
        }

        public long GetSystemTime()
        {
            return DateTime.UtcNow.Ticks;
        }

        public string GetWifiIp()
        {
            return "";
        }

        public bool GetPairedDevices(ref List<string> blueToothDevices)
        {
            blueToothDevices.AddRange(GetDeviceNames());
            return true;
        }

        public bool Connect(string deviceName)
        {
            // An unknown name gives the default tuple, whose Name is null, so the device is not
            // connected and its fix is 0.
            var device = Devices.FirstOrDefault(d => d.Name == deviceName);
            lock (_lock)
            {
                _deviceName = deviceName ?? "";
                _connected = device.Name != null;
                _fix = device.Fix;
                _connectedAt = DateTime.UtcNow;
                _lastStep = -1;
                _nmeaStrings.Clear();
                return _connected;
            }
        }

        public bool Disconnect()
        {
            lock (_lock)
            {
                _connected = false;
                _nmeaStrings.Clear();
            }
            return true;
        }

        public bool Reconnect()
        {
            return Connect(_deviceName);
        }

        public bool IsConnecting()
        {
            return false;
        }

        public bool IsConnected()
        {
            return _connected;
        }

        public string GetDeviceName()
        {
            return _deviceName;
        }

        public List<TimeGgaData> GetNmeaStrings()
        {
            lock (_lock)
            {
                if (!_connected)
                    return new List<TimeGgaData>();

                // For example, 1.05 s after Connect: 10,500,000 ticks / 2,000,000 = step 5.
                var nowStep = (DateTime.UtcNow - _connectedAt).Ticks / StepTicks;
                // Starts at the later of the next unmade step and the oldest of the last 20. For
                // example, after 10 s without a call following step 5: nowStep is 55 and the start
                // is max(6, 36) = 36, so 20 sentences are made.
                for (var step = Math.Max(_lastStep + 1, nowStep - MaxKeptSentences + 1); step <= nowStep; step++)
                {
                    // The time stamp falls exactly on the step boundary, not on the time of the
                    // call.
                    var time = _connectedAt.AddTicks(step * StepTicks);
                    // The elapsed seconds are step × 0.2, so step 36 gives 7.2 s, which is 7.2 m
                    // east of the start.
                    _nmeaStrings.Add(new TimeGgaData(time, CreateGga(time, step * StepTicks / (double)TimeSpan.TicksPerSecond)));
                }
                _lastStep = nowStep;
                if (_nmeaStrings.Count > MaxKeptSentences)
                    _nmeaStrings.RemoveRange(0, _nmeaStrings.Count - MaxKeptSentences);
                return _nmeaStrings.ToList();
            }
        }

        /// <summary>A GGA sentence for the position reached after the given seconds of walking.</summary>
        private string CreateGga(DateTime time, double seconds)
        {
            var position = PositioningUtilities.GetPointByDistanceAndHeading(StartLatitude, StartLongitude, HeadingDegrees, seconds * SpeedMetersPerSecond);
            // The GGA fields are: time, latitude, N/S, longitude, E/W, the device's fix, 12
            // satellites, HDOP 0.8, altitude in metres, and a geoid separation of 0.
            var body = string.Format(CultureInfo.InvariantCulture, "GPGGA,{0:HHmmss.ff},{1},{2},{3},{4},{5},12,0.8,{6:0.000},M,0.000,M,,",
                time, FormatCoordinate(Math.Abs(position.Item1), 2), position.Item1 >= 0 ? "N" : "S",
                FormatCoordinate(Math.Abs(position.Item2), 3), position.Item2 >= 0 ? "E" : "W", _fix, AltitudeMeters);
            return "$" + body + "*" + PositioningUtilities.CalculateNmeaChecksum("$" + body);
        }

        /// <summary>Degrees as NMEA's (d)ddmm.mmmmmm.</summary>
        private static string FormatCoordinate(double degrees, int degreeDigits)
        {
            // Rounded to whole millionths of a minute first, so 54.9999999 gives 5500.000000, not 5460.000000.
            var microMinutes = (long)Math.Round(degrees * 60_000_000);
            // For 13.0001 degrees with three degree digits: 780,006,000 micro-minutes gives whole
            // = 13 and minutes = 0.006, so the result is "013" + "00.006000".
            var whole = microMinutes / 60_000_000;
            var minutes = (microMinutes % 60_000_000) / 1_000_000.0;
            return whole.ToString(new string('0', degreeDigits), CultureInfo.InvariantCulture) + minutes.ToString("00.000000", CultureInfo.InvariantCulture);
        }
    }
}
