/*
 * Keeps the antenna's connection, battery, GNSS and hotspot state for display, changed only by the
 * antenna service callbacks registered in the constructor. Each callback stores its value and
 * raises PropertyChanged for the properties derived from it. The battery images depend on the
 * connection, both slot objects and the antenna voltage, so each of those callbacks refreshes both
 * battery properties.
 */
using System;
using RalroNex.Interfaces;
using RalroNex.Models;
using RalroNex.Models.Enums;
using RalroNex.Resx;
using RalroNex.ViewModels.Interfaces;
using Xamarin.Forms;

namespace RalroNex.ViewModels
{
    /// <summary>
    /// The antenna's connection, batteries, GNSS fix and hotspot, kept from the antenna service's
    /// events.
    /// </summary>
    public class AntennaStatusViewModel : BaseViewModel, IAntennaStatusViewModel
    {
        private readonly IAntennaService _antennaService;
        /// <summary>
        /// One object per slot, 0 and 1. Reports are copied into these objects and a disconnect
        /// clears them, so the array keeps the same two objects.
        /// </summary>
        private readonly BatteryStatus[] _batteries = { new BatteryStatus(0), new BatteryStatus(1) };
        private bool _connected;
        private string _antennaModel = "--";
        /// <summary>
        /// float.MinValue marks an unknown voltage: it shows as "--" and never counts as low.
        /// </summary>
        private float _antennaVoltage = float.MinValue;
        private int _gnssFixLevel = (int)NmeaFixLevelType.NotConnected;
        /// <summary>
        /// Starts true, so no hotspot warning shows before the first report.
        /// </summary>
        private bool _hotspot = true;

        public AntennaStatusViewModel()
        {
            _antennaService = DependencyService.Get<IAntennaService>();
            _antennaService.OnConnected(OnConnected);
            _antennaService.OnDisconnected(OnDisconnected);
            _antennaService.OnBatteryVoltage(OnBatteryVoltage);
            _antennaService.OnBatteryStatus(OnBatteryStatus);
            _antennaService.OnGnssStatus(OnGnssStatus);
            _antennaService.OnHotspotStatus(OnHotspotStatus);
        }

        public bool Connected => _connected;

        public string ConnectedImage => _connected ? "connection.png" : "noconnection.png";

        public string AntennaModel
        {
            get => _antennaModel;
            set
            {
                _antennaModel = value;
                OnPropertyChanged();
            }
        }

        public string AntennaVoltage => _antennaVoltage == float.MinValue ? "--" : _antennaVoltage.ToString("0.0") + " V";

        public string Battery0Status => GetBatteryImage(_batteries[0]);

        public string Battery1Status => GetBatteryImage(_batteries[1]);

        public bool IsAntennaVoltageLow => _antennaVoltage != float.MinValue && _antennaVoltage < Constants.BATTERY_LOWVOLTAGE_LEVEL;

        public string GnssStatusImage => Globals.IsPositionValid((NmeaFixLevelType)_gnssFixLevel) ? "gnss_fix.png" : "gnss_nofix.png";

        public int GnssFixLevel => _gnssFixLevel;

        /// <summary>
        /// Empty while the hotspot is on; the warning otherwise.
        /// </summary>
        public string HotspotStatus => _hotspot ? "" : AppResources.NOHOTSPOT;

        public void TryConnect()
        {
            _antennaService.Connect();
        }

        public BatteryStatus GetBatteryStatus(int slot)
        {
            return _batteries[slot];
        }

        public string GetGnssStatus()
        {
            // Fix levels missing from FixNumberToLabel show as "---".
            return Constants.FixNumberToLabel.TryGetValue(_gnssFixLevel, out var label) ? label : "---";
        }

        /// <summary>
        /// The image for a battery slot: none, or the charge in quarters. A plain battery reports
        /// only the antenna voltage, so it shows full unless that voltage is low.
        /// </summary>
        private string GetBatteryImage(BatteryStatus battery)
        {
            // No connection, no slot or no inserted battery gives the empty image, whatever values
            // the slot holds.
            if (!_connected || !battery.SlotAvailable || !battery.BatteryInserted)
                return "battery_none.png";
            int percent = battery.SmartBattery && battery.PercentLeft != int.MinValue
                ? battery.PercentLeft
                : (IsAntennaVoltageLow ? 0 : 100);
            // Rounds to the nearest quarter. For example, 60 % gives (60 + 12) / 25 = 2, so
            // "battery_50.png", and 88 % gives 4, so "battery_100.png". Results outside 0..4 are
            // clamped.
            int quarter = Math.Max(0, Math.Min(4, (percent + 12) / 25));
            return $"battery_{quarter * 25}.png";
        }

        private void OnConnected(string antennaModel)
        {
            _connected = true;
            AntennaModel = antennaModel;
            OnPropertyChanged(nameof(Connected));
            OnPropertyChanged(nameof(ConnectedImage));
            OnBatteriesChanged();
        }

        /// <summary>
        /// Returns voltage, batteries and fix level to their unknown states, so a later connection
        /// shows nothing stale. The hotspot flag and antenna model keep their last values.
        /// </summary>
        private void OnDisconnected()
        {
            _connected = false;
            _antennaVoltage = float.MinValue;
            _batteries[0].ClearValues();
            _batteries[1].ClearValues();
            _gnssFixLevel = (int)NmeaFixLevelType.NotConnected;
            OnPropertyChanged(nameof(Connected));
            OnPropertyChanged(nameof(ConnectedImage));
            OnPropertyChanged(nameof(AntennaVoltage));
            OnPropertyChanged(nameof(IsAntennaVoltageLow));
            OnPropertyChanged(nameof(GnssFixLevel));
            OnPropertyChanged(nameof(GnssStatusImage));
            OnBatteriesChanged();
        }

        private void OnBatteryVoltage(float voltage)
        {
            _antennaVoltage = voltage;
            // Globals.AntennaVoltageLow is updated on every voltage report, from the same rule as
            // IsAntennaVoltageLow.
            Globals.AntennaVoltageLow = IsAntennaVoltageLow;
            OnPropertyChanged(nameof(AntennaVoltage));
            OnPropertyChanged(nameof(IsAntennaVoltageLow));
            OnBatteriesChanged();
        }

        private void OnBatteryStatus(BatteryStatus batteryStatus)
        {
            // Null reports and indexes outside the two slots are dropped. A valid report is copied
            // into the slot's existing object, so a BatteryStatus from GetBatteryStatus stays the
            // same object.
            if (batteryStatus == null || batteryStatus.BatteryIndex < 0 || batteryStatus.BatteryIndex >= _batteries.Length)
                return;
            _batteries[batteryStatus.BatteryIndex].CopyValues(batteryStatus);
            OnBatteriesChanged();
        }

        private void OnGnssStatus(int fixLevel)
        {
            _gnssFixLevel = fixLevel;
            OnPropertyChanged(nameof(GnssFixLevel));
            OnPropertyChanged(nameof(GnssStatusImage));
        }

        private void OnHotspotStatus(bool active)
        {
            _hotspot = active;
            OnPropertyChanged(nameof(HotspotStatus));
        }

        private void OnBatteriesChanged()
        {
            OnPropertyChanged(nameof(Battery0Status));
            OnPropertyChanged(nameof(Battery1Status));
        }
    }
}
