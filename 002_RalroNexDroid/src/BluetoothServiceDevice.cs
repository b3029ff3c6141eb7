/*
 * Talks to a paired GNSS receiver over an RFCOMM socket. Connect closes any earlier link, looks up
 * the bonded device by name, connects, and starts a background reader thread on that socket. The
 * reader splits the incoming bytes into lines and keeps GGA sentences with their UTC arrival time
 * in a list capped at 20. That list and the socket field are shared with callers under _lock.
 * Closing the socket ends the reader, which clears the field only if it still holds its own
 * socket. The BluetoothGlobals flags mirror the connecting and connected state for the rest of the
 * app.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.OS;
using Java.Util;
using RalroNex.Services.Utils;

namespace RalroNex.Droid
{
    /// <summary>
    /// A GNSS receiver paired over Bluetooth (serial port profile). Connect opens an RFCOMM socket
    /// to the paired device of that name, and a reader thread keeps the newest GGA sentences with
    /// the time they arrived. As a started service (MainActivity starts it) it holds the
    /// foreground notification that keeps the app running while it measures.
    /// </summary>
    [Service]
    public class BluetoothServiceDevice : Service, IBluetoothServiceAndroid
    {
        private static readonly UUID SerialPortProfile = UUID.FromString("00001101-0000-1000-8000-00805F9B34FB");
        /// <summary>
        /// When the 21st sentence arrives, the oldest one is dropped.
        /// </summary>
        private const int MaxKeptSentences = 20;
        private const int NotificationId = 10001;

        /// <summary>
        /// Guards _socket and _nmeaStrings, which the reader thread and callers on other threads
        /// both use.
        /// </summary>
        private readonly object _lock = new object();
        private readonly List<TimeGgaData> _nmeaStrings = new List<TimeGgaData>();
        private BluetoothSocket _socket;
        private Thread _reader;
        /// <summary>
        /// Kept after Disconnect, so Reconnect can retry the same device.
        /// </summary>
        private string _deviceName = "";

        public override IBinder OnBind(Intent intent)
        {
            // Null means the service cannot be bound and is used only as a started service.
            return null;
        }

        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            var notificationManager = (NotificationManager)GetSystemService(NotificationService);
            var channelId = GetString(Resource.String.NotificationChannelForegroundServicesUDP);
            notificationManager.CreateNotificationChannel(new NotificationChannel(channelId, channelId, NotificationImportance.Default));
            var notification = new Notification.Builder(this, channelId)
                .SetContentTitle(channelId)
                .SetContentText(GetString(Resource.String.ServiceRunning))
                .SetSmallIcon(Resource.Drawable.abc_ab_share_pack_mtrl_alpha)
                .SetOngoing(true)
                .Build();
            // StartForeground needs a notification on a channel that exists, which is why the
            // channel is created just above.
            StartForeground(NotificationId, notification);
            // If the system kills the service, it is not restarted until something starts it
            // again.
            return StartCommandResult.NotSticky;
        }

        public override void OnDestroy()
        {
            Disconnect();
            base.OnDestroy();
        }

        public long GetSystemTime()
        {
            // Ticks are 100 ns units in UTC, the same clock used for the arrival times of the
            // sentences.
            return DateTime.UtcNow.Ticks;
        }

        /// <summary>The IPv4 address of the Wi-Fi interface, or "" without one.</summary>
        public string GetWifiIp()
        {
            try
            {
                // Counts an interface that is up and is Wi-Fi either by type or by a name starting
                // with "wlan".
                var wifi = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up &&
                                (n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 || n.Name.StartsWith("wlan")));
                foreach (var networkInterface in wifi)
                {
                    // Looks for the first IPv4 address; an interface with only IPv6 addresses is
                    // passed over and the next one is tried.
                    var address = networkInterface.GetIPProperties().UnicastAddresses
                        .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
                    if (address != null)
                        return address.Address.ToString();
                }
            }
            catch (NetworkInformationException)
            {
            }
            return "";
        }

        public bool GetPairedDevices(ref List<string> blueToothDevices)
        {
            var adapter = BluetoothAdapter.DefaultAdapter;
            // Returns false without touching the list; otherwise names are appended to whatever
            // the caller's list already holds, and devices without a name are skipped.
            if (adapter == null || !adapter.IsEnabled)
                return false;
            foreach (var device in adapter.BondedDevices)
            {
                if (!string.IsNullOrEmpty(device.Name))
                    blueToothDevices.Add(device.Name);
            }
            return true;
        }

        public bool Connect(string deviceName)
        {
            // Any old link is closed first. The name is stored even when no such device is found,
            // so Reconnect retries that same name.
            Disconnect();
            _deviceName = deviceName ?? "";
            // If several bonded devices share the name, the first one is used.
            var device = BluetoothAdapter.DefaultAdapter?.BondedDevices.FirstOrDefault(d => d.Name == deviceName);
            if (device == null)
                return false;

            // True only while the blocking Connect below runs; finally resets it whatever the
            // outcome.
            BluetoothGlobals.BluetoothConnecting = true;
            try
            {
                var socket = device.CreateRfcommSocketToServiceRecord(SerialPortProfile);
                socket.Connect();
                lock (_lock)
                {
                    // The socket is published together with an empty buffer, so GetNmeaStrings
                    // does not return sentences from a previous device.
                    _socket = socket;
                    _nmeaStrings.Clear();
                }
                // The reader is given the socket itself, not the field, so at the end it can tell
                // whether it is still the current one. As a background thread it does not keep the
                // process alive.
                _reader = new Thread(() => ReadSentences(socket)) { IsBackground = true, Name = "Bluetooth NMEA" };
                _reader.Start();
                BluetoothGlobals.BluetoothConnected = true;
                return true;
            }
            catch (Exception e) when (e is Java.IO.IOException || e is IOException)
            {
                Android.Util.Log.Warn(nameof(BluetoothServiceDevice), $"Connect to {deviceName} failed: {e.Message}");
                return false;
            }
            finally
            {
                BluetoothGlobals.BluetoothConnecting = false;
            }
        }

        public bool Disconnect()
        {
            BluetoothSocket socket;
            lock (_lock)
            {
                // The socket is taken out under the lock and closed outside it; closing makes the
                // reader's blocking Read end, and with it the thread.
                socket = _socket;
                _socket = null;
            }
            BluetoothGlobals.BluetoothConnected = false;
            socket?.Close();
            return true;
        }

        public bool Reconnect()
        {
            // Returns false when no name is remembered.
            return !string.IsNullOrEmpty(_deviceName) && Connect(_deviceName);
        }

        public bool IsConnecting()
        {
            return BluetoothGlobals.BluetoothConnecting;
        }

        public bool IsConnected()
        {
            lock (_lock)
            {
                return _socket != null && _socket.IsConnected;
            }
        }

        public string GetDeviceName()
        {
            return _deviceName;
        }

        /// <summary>The newest GGA sentences received, oldest first.</summary>
        public List<TimeGgaData> GetNmeaStrings()
        {
            lock (_lock)
            {
                // Returns a copy, so callers can iterate while the reader keeps appending.
                return _nmeaStrings.ToList();
            }
        }

        /// <summary>Reads NMEA lines until the socket closes; GGA sentences are kept with their arrival time.</summary>
        private void ReadSentences(BluetoothSocket socket)
        {
            // Bytes are collected across reads, so a sentence split over two 256-byte chunks is
            // joined back together.
            var line = new StringBuilder();
            var buffer = new byte[256];
            try
            {
                int read;
                while ((read = socket.InputStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (var i = 0; i < read; i++)
                    {
                        var c = (char)buffer[i];
                        // A line ends at either CR or LF; for "\r\n" the empty line between them
                        // fails the length check.
                        if (c != '\n' && c != '\r')
                        {
                            line.Append(c);
                            continue;
                        }
                        var sentence = line.ToString();
                        line.Clear();
                        // After "$" come two talker characters, so characters 3 to 5 hold the
                        // type: both "$GPGGA,..." and "$GNGGA,..." are kept.
                        if (sentence.Length < 6 || sentence[0] != '$' || !sentence.Substring(3, 3).Equals("GGA"))
                            continue;
                        lock (_lock)
                        {
                            _nmeaStrings.Add(new TimeGgaData(DateTime.UtcNow, sentence));
                            if (_nmeaStrings.Count > MaxKeptSentences)
                                _nmeaStrings.RemoveAt(0);
                        }
                    }
                }
            }
            catch (Exception e) when (e is Java.IO.IOException || e is IOException || e is ObjectDisposedException)
            {
            }
            // Reached when Read returns 0 or throws. Only the socket that is still current is
            // cleared, so an old reader cannot mark a newer connection as down.
            lock (_lock)
            {
                if (_socket == socket)
                {
                    _socket = null;
                    BluetoothGlobals.BluetoothConnected = false;
                }
            }
        }
    }
}
