/*
 * Backs the settings page with properties that read their values from the app preferences. On a
 * change they check limits and the measuring state, store the value, raise the bound properties
 * and push the setting to a connected antenna. Antenna reports come through IAntennaService
 * callbacks and fill the antenna fields directly, without sending anything back. Each send ends
 * with a request for the antenna settings, so a report follows that refreshes the page. Wheel
 * calibration runs a wheel-trigger measurement polled on a background task for distance ticks,
 * then restores the kept trigger.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using RalroNex.Interfaces;
using RalroNex.Messages;
using RalroNex.Models;
using RalroNex.Models.Enums;
using RalroNex.Resx;
using RalroNex.Services;
using RalroNex.Services.Actors;
using RalroNex.Services.Messages;
using RalroNex.Services.Utils;
using RalroNex.UserControls.PopupPages;
using RalroNex.ViewModels.Interfaces;
using Rg.Plugins.Popup.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using static RalroNex.Services.Cu4ComLib;

namespace RalroNex.ViewModels
{
    /// <summary>
    /// The measurement settings as the settings page shows them. Every choice is kept in the
    /// preferences, sent to the antenna through IAntennaService (or the comlib, for stacks and
    /// runs, as the operations page does) and announced to the measurement page through
    /// MsgDisplaySettings and MsgMeasurementSettings. Values outside their limits are refused
    /// with a toast and the field shows the kept value again.
    /// </summary>
    public class MeasurementSettingsViewModel : BaseViewModel, IMeasurementSettingsViewModel
    {
        /// <summary>
        /// Limits checked by the setters below. The distance limits exist once per unit, and the
        /// inch values are close to the cm ones divided by 2.54.
        /// </summary>
        public const int MIN_SAMPLES = 100;
        public const int MAX_SAMPLES = Constants.MAX_SAMPLES;
        public const int MIN_STACKS = 1;
        public const int MAX_STACKS = 1024;
        public const int MIN_RUNS = 2;
        public const int MAX_RUNS = 64;
        public const float MIN_TIME_INTERVAL = 0.01f;
        public const float MAX_TIME_INTERVAL = 10f;
        public const float MIN_DISTANCE_INTERVAL_CM = 1f;
        public const float MAX_DISTANCE_INTERVAL_CM = 100f;
        public const float MIN_DISTANCE_INTERVAL_IN = 0.4f;
        public const float MAX_DISTANCE_INTERVAL_IN = 39.4f;
        private const float CM_PER_INCH = 2.54f;
        // Wheel ticks are read per centimetre walked while calibrating.
        private const float CALIBRATION_POINT_INTERVAL_M = 0.01f;

        private readonly IAntennaService _antenna;
        private readonly IToaster _toaster;
        private readonly IActorSystemService _actorSystem;
        private readonly IBluetoothService _bluetooth;
        private WheelFileService _wheelFileService;
        private List<Wheel> _wheels = new List<Wheel>();
        private List<string> _externalDevices = new List<string>();
        private string _externalDevice;
        /// <summary>
        /// _props holds the last antenna report, and _propsReceived says whether one has come. The
        /// checks against it in Samples and NoOfRuns are skipped until it has.
        /// </summary>
        private AntennaProp _props;
        private bool _propsReceived;

        /// <summary>
        /// These show "--" until the first antenna report replaces them.
        /// </summary>
        private int _samples;
        private string _usaSamples = "--";
        private string _noOfRuns = "--";
        private string _autoStack = AppResources.On;
        private string _noOfStacks = "--";
        private string _signalPosition = "--";
        private string _clippedSamples = "--";
        private string _antennaVoltage = "--";
        private uint _antennaID;
        private uint _monitorID;

        /// <summary>
        /// Read by the polling task and cleared on the caller's thread, hence volatile.
        /// </summary>
        private volatile bool _calibrating;
        private Task _calibrationPoll;
        /// <summary>
        /// _startTick is the first distance tick of a walk and _lastTick the latest one, which the
        /// wheel position callback also sets. _stopTick is the latest tick when stopping. All three
        /// are cleared when a walk starts.
        /// </summary>
        private uint? _startTick;
        private uint? _lastTick;
        private uint? _stopTick;

        public MeasurementSettingsViewModel()
        {
            _antenna = DependencyService.Get<IAntennaService>();
            _toaster = DependencyService.Get<IToaster>();
            _actorSystem = DependencyService.Get<IActorSystemService>();
            _bluetooth = DependencyService.Get<IBluetoothService>();

            // The IDs are kept as int preferences and cast back to uint.
            _antennaID = (uint)Preferences.Get(Constants.PREF_ANTENNAID, (int)Constants.DEFAULT_ANTENNAID);
            _monitorID = (uint)Preferences.Get(Constants.PREF_MONITORID, (int)Constants.DEFAULT_MONITORID);
            // Globals gets the kept velocity, positioning and developer mode as soon as this is
            // made. Vg is the stored metric velocity times a million, e.g. 0.1 gives 100000.
            Globals.Vg = VelocityMetric * 1e+06;
            Globals.PositioningSetting = (PositioningSettingType)PositioningSelectionIndex;
            Globals.DevelopersMode = SecurityLevel == (int)SecurityLevels.Developer;

            // Wheels are read first, since WheelSelectionIndex and SelectedWheel depend on the
            // list.
            RefreshWheels();

            GetStartTickCmd = new Command(GetStartTick);
            GetStopTickCmd = new Command(GetStopTick);
            CalibrateWheelCmd = new Command(async () => await CalibrateWheel());
            EnterPasscodeCmd = new Command(async () => await EnterPasscode());

            _antenna.OnConnected(_ => SendSettingsToAntenna());
            // Settings reports change bound properties and are posted to the main thread. The
            // wheel tick is only stored.
            _antenna.OnAntennaSettings(props => Device.BeginInvokeOnMainThread(() => OnAntennaSettings(props)));
            _antenna.OnWheelPosition(tick => _lastTick = tick);
            _antenna.OnBatteryVoltage(voltage => Device.BeginInvokeOnMainThread(() =>
            {
                _antennaVoltage = voltage.ToString("F1", CultureInfo.InvariantCulture) + " V";
                OnPropertyChanged(nameof(AntennaVoltage));
            }));

            // The measurement page changes the velocity with its slider; the value is kept here.
            MessagingCenter.Subscribe<MsgMeasurementSettings>(this, MsgMeasurementSettings.MsgMeasurementSettingChanged, msg =>
            {
                // The message carries the velocity in the units shown, so with imperial units it
                // is divided back to metric before comparing.
                float metric = MeasurementUnitsSelectionIndex == 0 ? msg.Velocity : msg.Velocity / Constants.METRICTOIMPERIAL_FACTOR;
                // Messages this class sends come back here too. The tolerance keeps a value it has
                // just stored from being saved and raised again.
                if (Math.Abs(metric - VelocityMetric) > 0.001f)
                {
                    Preferences.Set(Constants.PREF_GROUNDVELOCITY_FLOAT, metric);
                    Globals.Vg = metric * 1e+06;
                    RaiseVelocityChanged();
                }
            });
        }

        public ICommand GetStartTickCmd { get; private set; }
        public ICommand GetStopTickCmd { get; private set; }
        public ICommand CalibrateWheelCmd { get; private set; }
        public ICommand EnterPasscodeCmd { get; private set; }

        #region Choices

        /// <summary>
        /// The position of an entry in each list is the index its matching SelectionIndex property
        /// stores.
        /// </summary>
        public List<string> MeasurementUnitsChoices => new List<string> { AppResources.Metric, AppResources.Imperial };
        public List<string> TriggerChoices => new List<string> { Constants.TriggerSettingToLabel[0], Constants.TriggerSettingToLabel[1], Constants.TriggerSettingToLabel[2] };
        /// <summary>
        /// Positions 0 to 3, the range the positioning setter accepts.
        /// </summary>
        public List<string> PositioningChoices => Enumerable.Range(0, 4).Select(i => Constants.PositionSettingToLabel[i]).ToList();
        public List<string> VerticalScaleChoices => new List<string> { AppResources.Time, AppResources.Depth };
        public List<string> RepairModeChoices => new List<string> { AppResources.Off, AppResources.On, AppResources.On + " (debug)" };
        public List<string> WheelChoices => _wheels.Select(w => w.Name).ToList();
        public List<string> AutoStackChoices => new List<string> { AppResources.On, AppResources.Off };
        public List<string> ExternalDeviceChoices => _externalDevices;
        /// <summary>
        /// Entries 0 to 2 of the label table.
        /// </summary>
        public List<string> PridaVexModeChoices => Enumerable.Range(0, 3).Select(i => Constants.PridaVexUrlToLabel[i]).ToList();
        public List<string> LanguageChoices => new List<string> { Constants.LANGUAGE_ENGLISH, Constants.LANGUAGE_SWEDISH, Constants.LANGUAGE_FRENCH, Constants.LANGUAGE_GERMAN };

        #endregion

        #region Preferences

        /// <summary>
        /// Read from the preferences on each access. ApplyPasscode raises it after storing a new
        /// level.
        /// </summary>
        public int SecurityLevel => Preferences.Get(Constants.PREF_USERSECURITYLEVEL, Constants.DEFAULT_SECURITYLEVEL);

        public bool DevelopersMode
        {
            get => Globals.DevelopersMode;
            // Kept in Globals rather than the preferences. It is set from the stored level in the
            // constructor and by ApplyPasscode.
            set { Globals.DevelopersMode = value; OnPropertyChanged(); }
        }

        public int LanguageSelectionIndex
        {
            // A stored language that is not in the list shows as the first entry.
            get => Math.Max(0, LanguageChoices.IndexOf(Preferences.Get(Constants.PREF_LANGUAGE, Constants.LANGUAGE_ENGLISH)));
            set
            {
                // Choosing the current language again is ignored, so the toast only follows a real
                // change.
                if (value < 0 || value >= LanguageChoices.Count || value == LanguageSelectionIndex)
                    return;
                Preferences.Set(Constants.PREF_LANGUAGE, LanguageChoices[value]);
                OnPropertyChanged();
                // App sets the UI culture from this preference when it starts.
                _toaster?.LongAlert(AppResources.SelectedLanguageChanged);
            }
        }

        public int MeasurementUnitsSelectionIndex
        {
            // 0 is metric and 1 is imperial, as MeasurementUnitsChoices lists them.
            get => Preferences.Get(Constants.PREF_MEASUREMENTUNITSSELECTION, Constants.DEFAULT_MEASUREMENTUNITS);
            set
            {
                int old = MeasurementUnitsSelectionIndex;
                if (value < 0 || value > 1 || value == old || RefusedWhileMeasuring(nameof(MeasurementUnitsSelectionIndex)))
                    return;
                // The distance interval is kept in cm or in inches, as the units say.
                float interval = DistanceInterval;
                // The interval is read before the new units are stored, because its getter picks
                // its default by the units.
                Preferences.Set(Constants.PREF_MEASUREMENTUNITSSELECTION, value);
                // For example, 10 cm is stored as 10 / 2.54 ≈ 3.94 in when switching to imperial,
                // and 4 in is stored as 10.16 cm when switching back.
                Preferences.Set(Constants.PREF_DISTANCE_INTERVAL, value == 1 ? interval / CM_PER_INCH : interval * CM_PER_INCH);
                OnPropertyChanged();
                OnPropertyChanged(nameof(DistanceInterval));
                OnPropertyChanged(nameof(TraceInterval));
                OnPropertyChanged(nameof(LabelTraceInterval));
                RaiseVelocityChanged();
                // The measurement page gets the velocity in the new units and redraws its display
                // settings.
                MessagingCenter.Send(new MsgMeasurementSettings(VelocityInCurrentUnit), MsgMeasurementSettings.MsgMeasurementSettingChanged);
                MessagingCenter.Send(new MsgDisplaySettings(), MsgDisplaySettings.DisplaySettingChanged);
            }
        }

        public int TriggerSelectionIndex
        {
            get => Preferences.Get(Constants.PREF_TRIGGER, Constants.DEFAULT_TRIGTYPE);
            set
            {
                // Trigger indices 0 to 2 are accepted, and no change is made while measuring.
                if (value < 0 || value > 2 || value == TriggerSelectionIndex || RefusedWhileMeasuring(nameof(TriggerSelectionIndex)))
                    return;
                // Time and key triggers are refused while External GPS or a total station is
                // chosen.
                if (value != (int)TriggerSetting.Distance && !PositioningAllowsTrigger(PositioningSelectionIndex))
                {
                    Refuse(nameof(TriggerSelectionIndex), PositioningNeedsWheelMessage(PositioningSelectionIndex));
                    return;
                }
                Preferences.Set(Constants.PREF_TRIGGER, value);
                OnPropertyChanged();
                OnPropertyChanged(nameof(TraceInterval));
                OnPropertyChanged(nameof(LabelTraceInterval));
                // SendTrigger does nothing without a connection. The kept preference goes out on
                // the next connection.
                SendTrigger();
                MessagingCenter.Send(new MsgDisplaySettings(), MsgDisplaySettings.DisplaySettingChanged);
            }
        }

        public float TimeInterval
        {
            get => Preferences.Get(Constants.PREF_TIME_INTERVAL, Constants.DEFAULT_TIME_INTERVAL_SEC);
            set
            {
                // Accepts 0.01 to 10 s, and the refusal message is prefixed with the trigger
                // interval label.
                if (!InLimits(nameof(TimeInterval), value, MIN_TIME_INTERVAL, MAX_TIME_INTERVAL, AppResources.TrigInterval))
                    return;
                Preferences.Set(Constants.PREF_TIME_INTERVAL, value);
                OnPropertyChanged();
                OnPropertyChanged(nameof(TraceInterval));
                // Only a time trigger that is in use needs the new interval sent now.
                if (TriggerSelectionIndex == (int)TriggerSetting.Time)
                    SendTrigger();
            }
        }

        /// <summary>
        /// In cm with metric units, in inches with imperial units.
        /// </summary>
        public float DistanceInterval
        {
            // The default depends on the units read at the time of the call.
            get => Preferences.Get(Constants.PREF_DISTANCE_INTERVAL,
                MeasurementUnitsSelectionIndex == 0 ? Constants.DEFAULT_DISTANCE_INTERVAL : Constants.DEFAULT_IMPERIAL_DISTANCE_INTERVAL);
            set
            {
                bool metric = MeasurementUnitsSelectionIndex == 0;
                float min = metric ? MIN_DISTANCE_INTERVAL_CM : MIN_DISTANCE_INTERVAL_IN;
                float max = metric ? MAX_DISTANCE_INTERVAL_CM : MAX_DISTANCE_INTERVAL_IN;
                // Limits follow the units: 1 to 100 cm, or 0.4 to 39.4 in.
                if (value < min)
                {
                    Refuse(nameof(DistanceInterval), metric ? AppResources.MinDistanceInterval1cm : $"{AppResources.MinDistanceIntervalIn}: {Format(min)}");
                    return;
                }
                if (value > max)
                {
                    Refuse(nameof(DistanceInterval), $"{(metric ? AppResources.MaxDistanceIntervalcm : AppResources.MaxDistanceIntervalIn)}: {Format(max)}");
                    return;
                }
                // The range checks come first, so an out-of-range value gets the range message
                // even while measuring.
                if (RefusedWhileMeasuring(nameof(DistanceInterval)))
                    return;
                Preferences.Set(Constants.PREF_DISTANCE_INTERVAL, value);
                OnPropertyChanged();
                OnPropertyChanged(nameof(TraceInterval));
                if (TriggerSelectionIndex == (int)TriggerSetting.Distance)
                    SendTrigger();
            }
        }

        /// <summary>
        /// The interval of the chosen trigger as the page's entry shows it; the key trigger has
        /// none.
        /// </summary>
        public string TraceInterval
        {
            get
            {
                // Index 2, the key trigger, shows "--".
                switch (TriggerSelectionIndex)
                {
                    case 0: return TimeInterval.ToString(CultureInfo.InvariantCulture);
                    case 1: return DistanceInterval.ToString(CultureInfo.InvariantCulture);
                    default: return "--";
                }
            }
            set
            {
                if (!TryParse(nameof(TraceInterval), value, out float number))
                    return;
                // With the key trigger the parsed value is dropped, and the raise below puts "--"
                // back.
                if (TriggerSelectionIndex == 0)
                    TimeInterval = number;
                else if (TriggerSelectionIndex == 1)
                    DistanceInterval = number;
                OnPropertyChanged();
            }
        }

        public string LabelTraceInterval
        {
            get
            {
                if (TriggerSelectionIndex == (int)TriggerSetting.Time)
                    return AppResources.DEFAULT_TRACEINTERVAL_LABEL + " (s)";
                if (TriggerSelectionIndex == (int)TriggerSetting.Distance)
                    return MeasurementUnitsSelectionIndex == 0 ? AppResources.TRACEINTERVAL_LABEL_METRIC : AppResources.TRACEINTERVAL_LABEL_IMPERIAL;
                return AppResources.DEFAULT_TRACEINTERVAL_LABEL;
            }
            // A write from the binding only raises the change. The label always comes from the
            // trigger and the units.
            set { OnPropertyChanged(); }
        }

        public int PositioningSelectionIndex
        {
            get => Preferences.Get(Constants.PREF_POSITIONING, Constants.DEFAULT_POSITIONING);
            set
            {
                // Indices 0 to 3 are accepted, and choosing the current one does nothing.
                if (value < 0 || value > 3 || value == PositioningSelectionIndex || RefusedWhileMeasuring(nameof(PositioningSelectionIndex)))
                    return;
                // Positions from a Bluetooth device are tied to the traces by wheel distance.
                if (!PositioningAllowsTrigger(value) && TriggerSelectionIndex != (int)TriggerSetting.Distance)
                {
                    Refuse(nameof(PositioningSelectionIndex), PositioningNeedsWheelMessage(value));
                    return;
                }
                // The preference is stored before ExternalDeviceVisibility is read below, because
                // that property reads the stored positioning.
                Preferences.Set(Constants.PREF_POSITIONING, value);
                Globals.PositioningSetting = (PositioningSettingType)value;
                Globals.PositionSettingUpdated = true;
                // IoActorV2 works the GNSS state shown out anew for the new choice.
                Globals.GnssStatus = NmeaFixLevelType.RefreshRequired;
                // A receiver picked before is no longer read once the choice needs none.
                if (!ExternalDeviceVisibility && Globals.ExternalPositioningDeviceConnected)
                {
                    _bluetooth.Disconnect();
                    Globals.ExternalPositioningDeviceConnected = false;
                    _externalDevice = null;
                    OnPropertyChanged(nameof(ExternalDevice));
                }
                OnPropertyChanged();
                OnPropertyChanged(nameof(ExternalDeviceVisibility));
                // Paired devices are listed only when the new choice is External GPS or the total
                // station.
                RefreshExternalDevices();
            }
        }

        /// <summary>
        /// True for External GPS and the total station, the two choices that read a Bluetooth
        /// device.
        /// </summary>
        public bool ExternalDeviceVisibility => !PositioningAllowsTrigger(PositioningSelectionIndex);

        /// <summary>
        /// The paired Bluetooth device that External GPS or the total station reads; a device
        /// chosen is connected, and positions are read from it while it is.
        /// </summary>
        public string ExternalDevice
        {
            get => _externalDevice;
            set
            {
                // A null pick or the current device changes nothing.
                if (value == null || value == _externalDevice || RefusedWhileMeasuring(nameof(ExternalDevice)))
                    return;
                _toaster?.LongAlert(AppResources.ConnectingToBTPleaseWait);
                // The connection result decides the field. On failure no device is kept and Refuse
                // shows the field's kept value again.
                Globals.ExternalPositioningDeviceConnected = _bluetooth.Connect(value);
                _externalDevice = Globals.ExternalPositioningDeviceConnected ? value : null;
                if (!Globals.ExternalPositioningDeviceConnected)
                    Refuse(nameof(ExternalDevice), AppResources.BTDeviceNotConenctedx);
                else
                    OnPropertyChanged();
            }
        }

        /// <summary>
        /// Lists the paired devices anew while a Bluetooth positioning is chosen.
        /// </summary>
        public void RefreshExternalDevices()
        {
            if (!ExternalDeviceVisibility)
                return;
            var devices = new List<string>();
            // The picker gets the returned list even after a failure or an empty result, and each
            // of those is announced by a toast.
            if (!_bluetooth.GetPairedDevices(ref devices))
                _toaster?.LongAlert(AppResources.FailedToGetBTDevices);
            else if (devices.Count == 0)
                _toaster?.LongAlert(AppResources.NoPairedBTDevices);
            _externalDevices = devices;
            OnPropertyChanged(nameof(ExternalDeviceChoices));
        }

        public int WheelSelectionIndex
        {
            get
            {
                // A stored index outside the current list falls back to DEFAULT_WHEEL, e.g. a
                // stored 5 with three wheels.
                int index = Preferences.Get(Constants.PREF_WHEELSELECTION, Constants.DEFAULT_WHEEL);
                return index >= 0 && index < _wheels.Count ? index : Constants.DEFAULT_WHEEL;
            }
            set
            {
                if (value < 0 || value >= _wheels.Count || value == WheelSelectionIndex || RefusedWhileMeasuring(nameof(WheelSelectionIndex)))
                    return;
                Preferences.Set(Constants.PREF_WHEELSELECTION, value);
                OnPropertyChanged();
                // Only the wheel trigger uses the wheel, so only then is the trigger sent again.
                if (TriggerSelectionIndex == (int)TriggerSetting.Distance)
                    SendTrigger();
            }
        }

        /// <summary>
        /// Null when no wheels were read; SendTrigger then sends no wheel trigger.
        /// </summary>
        public Wheel SelectedWheel => _wheels.Count > 0 ? _wheels[WheelSelectionIndex] : null;

        public int RepairModeSelectionIndex
        {
            get => Preferences.Get(Constants.PREF_REPAIRMODE, Constants.DEFAULT_REPAIRMODE);
            set
            {
                // Three modes are accepted: 0 off, 1 on and 2 on with debug, as RepairModeChoices
                // lists them.
                if (value < 0 || value > 2 || value == RepairModeSelectionIndex || RefusedWhileMeasuring(nameof(RepairModeSelectionIndex)))
                    return;
                Preferences.Set(Constants.PREF_REPAIRMODE, value);
                OnPropertyChanged();
                SendRepairMode();
            }
        }

        public int VerticalScaleIndex
        {
            get => Preferences.Get(Constants.PREF_VERTICALSCALESELECTION, Constants.DEFAULT_VERTICALSCALE);
            set
            {
                // Only the display changes, so this one may be changed while measuring and sends
                // nothing to the antenna.
                if (value < 0 || value > 1 || value == VerticalScaleIndex)
                    return;
                Preferences.Set(Constants.PREF_VERTICALSCALESELECTION, value);
                OnPropertyChanged();
                MessagingCenter.Send(new MsgDisplaySettings(), MsgDisplaySettings.DisplaySettingChanged);
            }
        }

        public int PridaVexModeSelectionIndex
        {
            get => Preferences.Get(Constants.PREF_OBNEVAN_VISION_MODE, (int)PridaVexUrlType.Production);
            set
            {
                // Any key of the label table from 0 up is stored. The URL properties below fall
                // back to production for a mode they do not list.
                if (!Constants.PridaVexUrlToLabel.ContainsKey(value) || value < 0)
                    return;
                Preferences.Set(Constants.PREF_OBNEVAN_VISION_MODE, value);
                OnPropertyChanged();
                OnPropertyChanged(nameof(PridaVexBEUrl));
                OnPropertyChanged(nameof(PridaVexFEUrl));
            }
        }

        /// <summary>
        /// Both URLs follow the stored mode, and writes from the binding only raise the change.
        /// </summary>
        public string PridaVexBEUrl
        {
            get
            {
                switch ((PridaVexUrlType)PridaVexModeSelectionIndex)
                {
                    case PridaVexUrlType.PreProd: return Constants.OBNEVAN_VISION_STAGE_API_URL;
                    case PridaVexUrlType.Development: return Constants.OBNEVAN_VISION_DEVELOPERS_API_URL;
                    default: return Constants.OBNEVAN_VISION_PROD_API_URL;
                }
            }
            set { OnPropertyChanged(); }
        }

        public string PridaVexFEUrl
        {
            get
            {
                switch ((PridaVexUrlType)PridaVexModeSelectionIndex)
                {
                    case PridaVexUrlType.PreProd: return Constants.OBNEVAN_VISION_STAGE_FRONTEND_URL;
                    case PridaVexUrlType.Development: return Constants.OBNEVAN_VISION_DEVELOPERS_FRONTEND_URL;
                    default: return Constants.OBNEVAN_VISION_PROD_FRONTEND_URL;
                }
            }
            set { OnPropertyChanged(); }
        }

        public string ZeroLevel
        {
            get => Preferences.Get(Constants.PREF_ZEROLEVEL, Constants.DEFAULT_ZEROLEVEL).ToString();
            set
            {
                // The text must be a whole number from MIN_ZEROLEVEL to MAX_ZEROLEVEL. This
                // setting is not refused while measuring.
                if (!TryParse(nameof(ZeroLevel), value, out int zeroLevel) ||
                    !InLimits(nameof(ZeroLevel), zeroLevel, Constants.MIN_ZEROLEVEL, Constants.MAX_ZEROLEVEL, null,
                        AppResources.MinZerolevel, AppResources.MaxZeroLevel))
                    return;
                Preferences.Set(Constants.PREF_ZEROLEVEL, zeroLevel);
                OnPropertyChanged();
                // Sent at once when connected, otherwise on the next connection through
                // SendSettingsToAntenna.
                if (_antenna.IsConnected())
                    _antenna.SetZeroLevel(zeroLevel);
                MessagingCenter.Send(new MsgDisplaySettings(), MsgDisplaySettings.DisplaySettingChanged);
            }
        }

        public bool AutomaticZeroLevelDetectionEnabled
        {
            get => Preferences.Get(Constants.PREF_AUTOMATIC_ZERO_LEVEL_DETECTION_ENABLED, Constants.DEFAULT_AUTOMATIC_ZERO_LEVEL_DETECTION_ENABLED);
            set
            {
                // Only stored; nothing is sent to the antenna from here.
                Preferences.Set(Constants.PREF_AUTOMATIC_ZERO_LEVEL_DETECTION_ENABLED, value);
                OnPropertyChanged();
            }
        }

        #endregion

        #region Velocity

        /// <summary>
        /// The ground velocity in m/µs, whatever units are shown.
        /// </summary>
        private float VelocityMetric => Preferences.Get(Constants.PREF_GROUNDVELOCITY_FLOAT, (float)Constants.DEFAULT_GROUNDVELOCITY);

        /// <summary>
        /// With imperial units the metric value is multiplied by METRICTOIMPERIAL_FACTOR. The
        /// message handler and UIVelocity divide by it to go back.
        /// </summary>
        public float VelocityInCurrentUnit =>
            MeasurementUnitsSelectionIndex == 0 ? VelocityMetric : VelocityMetric * Constants.METRICTOIMPERIAL_FACTOR;

        public string LabelVelocity =>
            MeasurementUnitsSelectionIndex == 0 ? AppResources.VELOCITY_LABEL_METRIC : AppResources.VELOCITY_LABEL_IMPERIAL;

        /// <summary>
        /// One decimal in the invariant culture, followed by the unit text.
        /// </summary>
        public string VelocityWithLabel =>
            VelocityInCurrentUnit.ToString("F1", CultureInfo.InvariantCulture) +
            (MeasurementUnitsSelectionIndex == 0 ? Constants.VELOCITY_UNITS_METRIC : Constants.VELOCITY_UNITS_IMPERIAL);

        public string UIVelocity
        {
            get => VelocityInCurrentUnit.ToString("F1", CultureInfo.InvariantCulture);
            set
            {
                bool metric = MeasurementUnitsSelectionIndex == 0;
                // Limits are checked in the units shown, before the value is converted to metric.
                if (!TryParse(nameof(UIVelocity), value, out float velocity) ||
                    !InLimits(nameof(UIVelocity), velocity,
                        metric ? Constants.MIN_VELOCITY_METRIC : Constants.MIN_VELOCITY_IMPERIAL,
                        metric ? Constants.MAX_VELOCITY_METRIC : Constants.MAX_VELOCITY_IMPERIAL, null,
                        AppResources.MinVelocity, AppResources.MaxVelocity))
                    return;
                // Kept in metric whatever the units, so switching units needs no velocity
                // conversion.
                float velocityMetric = metric ? velocity : velocity / Constants.METRICTOIMPERIAL_FACTOR;
                Preferences.Set(Constants.PREF_GROUNDVELOCITY_FLOAT, velocityMetric);
                Globals.Vg = velocityMetric * 1e+06;
                RaiseVelocityChanged();
                // The message also reaches this class's own subscription, which finds the stored
                // value equal and does nothing.
                MessagingCenter.Send(new MsgMeasurementSettings(VelocityInCurrentUnit), MsgMeasurementSettings.MsgMeasurementSettingChanged);
            }
        }

        /// <summary>
        /// Every property derived from the velocity is raised together, whichever unit or value
        /// changed.
        /// </summary>
        private void RaiseVelocityChanged()
        {
            OnPropertyChanged(nameof(UIVelocity));
            OnPropertyChanged(nameof(LabelVelocity));
            OnPropertyChanged(nameof(VelocityWithLabel));
            OnPropertyChanged(nameof(VelocityInCurrentUnit));
        }

        #endregion

        #region Antenna settings

        /// <summary>
        /// The samples kept in the file.
        /// </summary>
        public int Samples
        {
            // Held here and set from each antenna report; it is 0 until the first one.
            get => _samples;
            set
            {
                // Checks run in this order: the fixed 100 to MAX_SAMPLES range, the measuring
                // state, then the antenna's own sample count once it has reported.
                if (!InLimits(nameof(Samples), value, MIN_SAMPLES, MAX_SAMPLES, null, AppResources.MinNrOfSamples, AppResources.MaxNrOfSamples) ||
                    RefusedWhileMeasuring(nameof(Samples)))
                    return;
                // The antenna keeps at most the samples it takes.
                if (_propsReceived && value > _props.usa_nsamples)
                {
                    Refuse(nameof(Samples), $"{AppResources.MaxNrOfSamples}: {_props.usa_nsamples}");
                    return;
                }
                _samples = value;
                OnPropertyChanged();
                // Without a connection the value is only held here, and the next antenna report
                // overwrites it.
                if (_antenna.IsConnected())
                {
                    _antenna.SetFileSamples(value);
                    // The request brings a report that shows what the antenna kept.
                    _antenna.GetAntennaSettings();
                }
            }
        }

        public string USASamples
        {
            get => _usaSamples;
            set { _usaSamples = value; OnPropertyChanged(); }
        }

        public string NoOfRuns
        {
            get => _noOfRuns;
            set
            {
                // Runs must parse as a whole number from 2 to 64, and no measurement may be
                // running.
                if (!TryParse(nameof(NoOfRuns), value, out int runs) ||
                    !InLimits(nameof(NoOfRuns), runs, MIN_RUNS, MAX_RUNS, AppResources.Run) ||
                    RefusedWhileMeasuring(nameof(NoOfRuns)))
                    return;
                // Before any antenna report the value is only held locally.
                if (_propsReceived)
                {
                    // The samples taken must split evenly into runs: with 512, 4 runs pass and 3
                    // are refused, since 512 % 3 = 2.
                    if (_props.usa_nsamples % (uint)runs != 0)
                    {
                        Refuse(nameof(NoOfRuns), $"{AppResources.USASamples} {_props.usa_nsamples} % {runs} != 0");
                        return;
                    }
                    // Clipped samples stay below the runs and clipped plus file samples within
                    // the samples taken.
                    uint clipped = Math.Min(_props.clippedsamples, (uint)runs - 1);
                    // For example, 512 samples, 4 runs, 10 clipped and 512 file samples give
                    // clipped 3 and files 509.
                    uint files = Math.Min(_props.filesamples, _props.usa_nsamples - clipped);
                    // A non-zero result refuses the change, and the field shows the kept runs
                    // again.
                    if (Cu4ComLib.ConfigureAntenna(_props.usa_nsamples, (uint)runs, clipped, files) != 0)
                    {
                        Refuse(nameof(NoOfRuns), AppResources.PleaseTryAgain);
                        return;
                    }
                    _antenna.GetAntennaSettings();
                }
                _noOfRuns = runs.ToString();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// On or Off, as AutoStackChoices lists them.
        /// </summary>
        public string AutoStack
        {
            get => _autoStack;
            set
            {
                // The value is the choice text, compared with the localized On and Off strings.
                if (value == null || value == _autoStack || RefusedWhileMeasuring(nameof(AutoStack)))
                    return;
                _autoStack = value;
                OnPropertyChanged();
                // The stack count field is shown only when automatic stacking is off.
                NoOfStacksVisibility = value == AppResources.Off;
                SendStack();
            }
        }

        public string NoOfStacks
        {
            get => _noOfStacks;
            set
            {
                if (!TryParse(nameof(NoOfStacks), value, out int stacks) ||
                    !InLimits(nameof(NoOfStacks), stacks, MIN_STACKS, MAX_STACKS, null) ||
                    RefusedWhileMeasuring(nameof(NoOfStacks)))
                    return;
                // Stored as the parsed number, so "08" shows as "8".
                _noOfStacks = stacks.ToString();
                OnPropertyChanged();
                SendStack();
            }
        }

        private bool _noOfStacksVisibility;
        public bool NoOfStacksVisibility
        {
            get => _noOfStacksVisibility;
            set { _noOfStacksVisibility = value; OnPropertyChanged(); }
        }

        public string SignalPosition
        {
            get => _signalPosition;
            set { _signalPosition = value; OnPropertyChanged(); }
        }

        public string ClippedSamples
        {
            get => _clippedSamples;
            set { _clippedSamples = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Set by the battery voltage callback with one decimal and " V", e.g. "12.3 V".
        /// </summary>
        public string AntennaVoltage => _antennaVoltage;

        public uint AntennaID
        {
            get => _antennaID;
            set { _antennaID = value; Preferences.Set(Constants.PREF_ANTENNAID, (int)value); OnPropertyChanged(); }
        }

        public uint MonitorID => _monitorID;

        private void OnAntennaSettings(AntennaProp props)
        {
            // Report values go straight into the backing fields and are raised, bypassing the
            // setters. A report therefore runs no checks and sends nothing back to the antenna.
            _props = props;
            _propsReceived = true;
            _samples = (int)props.filesamples;
            OnPropertyChanged(nameof(Samples));
            USASamples = props.usa_nsamples.ToString();
            _noOfRuns = props.runs.ToString();
            OnPropertyChanged(nameof(NoOfRuns));
            _autoStack = props.autostack != 0 ? AppResources.On : AppResources.Off;
            OnPropertyChanged(nameof(AutoStack));
            NoOfStacksVisibility = props.autostack == 0;
            _noOfStacks = props.nstacks.ToString();
            OnPropertyChanged(nameof(NoOfStacks));
            // Shown as the operations page shows it.
            SignalPosition = (UInt16.MaxValue - props.signalPosition).ToString();
            ClippedSamples = props.clippedsamples.ToString();
            // The antenna ID goes through its setter, which stores it. The monitor ID is stored
            // here by hand.
            AntennaID = props.antennaid;
            _monitorID = props.monitorid;
            Preferences.Set(Constants.PREF_MONITORID, (int)props.monitorid);
            OnPropertyChanged(nameof(MonitorID));
        }

        #endregion

        #region Sending to the antenna

        /// <summary>
        /// On each connection the antenna gets the trigger, zero level and repair mode kept here.
        /// </summary>
        private void SendSettingsToAntenna()
        {
            // Each of these sends returns at once when there is no connection. The closing request
            // refreshes the fields from the antenna.
            SendTrigger();
            _antenna.SetZeroLevel(Preferences.Get(Constants.PREF_ZEROLEVEL, Constants.DEFAULT_ZEROLEVEL));
            SendRepairMode();
            _antenna.GetAntennaSettings();
        }

        private void SendTrigger()
        {
            if (!_antenna.IsConnected())
                return;
            switch ((TriggerSetting)TriggerSelectionIndex)
            {
                case TriggerSetting.Time:
                    _antenna.SetTrigTypeTime(TimeInterval);
                    break;
                case TriggerSetting.Distance:
                    Wheel wheel = SelectedWheel;
                    // Without a wheel no trigger is set, but the settings are still requested
                    // below.
                    if (wheel != null)
                        _antenna.SetTrigTypeWheel(wheel.ResolutionTicks360, wheel.Calibration, DistanceIntervalInMeters(), wheel.Direction);
                    break;
                case TriggerSetting.Manual:
                    _antenna.SetTrigTypeKey();
                    break;
            }
            // The request refreshes the page from the antenna's report after any trigger change.
            _antenna.GetAntennaSettings();
        }

        /// <summary>
        /// For example, 10 cm gives 0.1 m, and 4 in gives 4 × 2.54 / 100 = 0.1016 m.
        /// </summary>
        public float DistanceIntervalInMeters() =>
            MeasurementUnitsSelectionIndex == 0 ? DistanceInterval / 100f : DistanceInterval * CM_PER_INCH / 100f;

        private void SendRepairMode()
        {
            if (!_antenna.IsConnected())
                return;
            // Any index other than off or on-with-debug sends plain on.
            switch (RepairModeSelectionIndex)
            {
                case Constants.REPAIRMODE_OFF: _antenna.SetRepairMode(REPAIRMODE.OFF); break;
                case Constants.REPAIRMODE_ONDEBUG: _antenna.SetRepairMode(REPAIRMODE.ONWITHDEBUG); break;
                default: _antenna.SetRepairMode(REPAIRMODE.ON); break;
            }
        }

        private void SendStack()
        {
            if (!_antenna.IsConnected())
                return;
            // A count that does not parse, such as the initial "--", gives 0 and is raised to
            // MIN_STACKS, i.e. 1.
            int.TryParse(_noOfStacks, out int stacks);
            // A non-zero result is reported as a failure. The settings are still requested, so the
            // page shows the antenna's state.
            if (Cu4ComLib.SetStack(Math.Max(stacks, MIN_STACKS), _autoStack != AppResources.Off) != 0)
            {
                _toaster?.LongAlert(AppResources.FailedToSetStack);
            }
            _antenna.GetAntennaSettings();
        }

        #endregion

        #region Wheel calibration

        private void RefreshWheels()
        {
            try
            {
                // The file service is made once and reused. On a read failure the previous wheel
                // list stays and the error is logged.
                _wheelFileService ??= new WheelFileService();
                _wheels = _wheelFileService.GetWheels();
            }
            catch (Exception ex)
            {
                _actorSystem?.Log(SEVERITY.Error, "MeasurementSettingsViewModel: wheels not read " + ex.Message);
            }
            OnPropertyChanged(nameof(WheelChoices));
            OnPropertyChanged(nameof(WheelSelectionIndex));
        }

        /// <summary>
        /// Opens the calibration popup; when it is finished, the wheel is stored with the ticks
        /// counted over the metres walked and selected.
        /// </summary>
        public async Task<Wheel> CalibrateWheel()
        {
            var popup = new CalibrateWheelPopupPage();
            await PopupNavigation.Instance.PushAsync(popup);
            // A false result from the popup ends without saving.
            bool finished = await popup.PopupClosedTask;
            // The measurement is stopped whether the popup was finished or cancelled, so no walk
            // is left running.
            StopWheelTicks();
            if (!finished)
                return null;
            return SaveCalibratedWheel(popup.WheelName, popup.Meters);
        }

        /// <summary>
        /// The antenna reports the wheel position only while it measures, so a measurement with
        /// the wheel trigger runs over the walk, its traces read and dropped.
        /// </summary>
        private void GetStartTick()
        {
            // Ticks from an earlier walk are cleared first, so a failed start leaves nothing to
            // save.
            _startTick = _stopTick = _lastTick = null;
            if (!_antenna.IsConnected())
            {
                _toaster?.LongAlert(AppResources.FailedWheelPosition);
                return;
            }
            // With no wheel read, fixed fallback values are used for the trigger.
            Wheel wheel = SelectedWheel ?? new Wheel("", 250, 508, 1);
            double distInterval = 0;
            // One trace per CALIBRATION_POINT_INTERVAL_M. The comlib writes distInterval, which is
            // not used further.
            int result = Cu4ComLib.SetTrigtypeWheel(wheel.ResolutionTicks360, wheel.Calibration, CALIBRATION_POINT_INTERVAL_M, wheel.Direction, ref distInterval);
            if (result == 0)
            {
                result = Cu4ComLib.StartMeasurement();
                // When StartMeasurement returns 1, the antenna is activated and the start is tried
                // once more.
                if (result == 1 && Cu4ComLib.ActivateAntenna() == 0)
                    result = Cu4ComLib.StartMeasurement();
            }
            if (result != 0)
            {
                _actorSystem?.Log(SEVERITY.Warn, $"Wheel calibration: start failed, code {result}");
                _toaster?.LongAlert(AppResources.FailedWheelPosition);
                // The kept trigger replaces the wheel trigger set above.
                SendTrigger();
                return;
            }
            _calibrating = true;
            // The poll loop runs on a thread-pool task until StopWheelTicks clears _calibrating.
            _calibrationPoll = Task.Run(PollWheelTicks);
        }

        private void PollWheelTicks()
        {
            // Buffers are made once, sized to MAX_SAMPLES, and reused for each read.
            var traceRecord = new TraceDataRecord();
            var trace = new int[Constants.MAX_SAMPLES];
            var addRecord = new AddDataRecord();
            var addData = new uint[16];
            while (_calibrating)
            {
                int result = Cu4ComLib.Poll();
                // Trace data is read and dropped; only the distance record is used.
                if (result > 0 && (result & Defines.POLL_TRACEDATA) != 0)
                    Cu4ComLib.ReadTraceData(ref traceRecord, trace);
                if (result > 0 && (result & Defines.POLL_ADDITIONALDATA) != 0 &&
                    Cu4ComLib.ReadAdditionalData(ref addRecord, addData) == 0 &&
                    addRecord.elemId == (int)V2AdditionalDataId.ELEM_V2_ID_INDEX_DISTANCE_METER)
                {
                    // The first distance value after the start becomes the start tick, and each
                    // later one replaces the last tick.
                    _startTick ??= addData[0];
                    _lastTick = addData[0];
                }
                // When Poll has nothing or fails, the loop waits 20 ms before polling again.
                if (result <= 0)
                    Task.Delay(20).Wait();
            }
        }

        private void GetStopTick()
        {
            StopWheelTicks();
            // The stop tick is the last tick seen, from the poll loop or the wheel position
            // callback. It is null if none came.
            _stopTick = _lastTick;
        }

        private void StopWheelTicks()
        {
            // A second call, e.g. GetStopTick followed by the popup closing, returns at once.
            if (!_calibrating)
                return;
            _calibrating = false;
            // Waits up to 2 s for the poll loop to end before the measurement is stopped and the
            // kept trigger is sent again.
            _calibrationPoll?.Wait(2000);
            Cu4ComLib.StopMeasurement();
            SendTrigger();
        }

        /// <summary>
        /// Ticks per metre from the start and stop ticks. A wheel turning backwards counts down,
        /// so the distance between the two is taken either way.
        /// </summary>
        public Wheel SaveCalibratedWheel(string name, double meters)
        {
            // At least one metre must be walked.
            if (meters < 1)
            {
                _toaster?.LongAlert(AppResources.MustWalk1meter);
                return null;
            }
            // Both ticks are needed and must differ, or there is no distance to divide.
            if (_startTick == null || _stopTick == null || _stopTick == _startTick)
            {
                _toaster?.LongAlert(AppResources.FailedWheelPosition);
                return null;
            }
            uint forward = _stopTick.Value - _startTick.Value;
            uint backward = _startTick.Value - _stopTick.Value;
            // Unsigned subtraction wraps, so the smaller difference is the distance. Start 100 and
            // stop 40 give forward 4294967236 and backward 60, so 60 ticks.
            uint ticks = Math.Min(forward, backward);
            Wheel template = SelectedWheel ?? new Wheel(name, 250, 0, 1);
            // Calibration is ticks per metre, e.g. 600 ticks over 1.2 m gives 500. Resolution and
            // direction come from the selected wheel, or from fallbacks when there is none.
            var wheel = new Wheel(name, template.ResolutionTicks360, ticks / meters, template.Direction);
            _wheelFileService.AddWheel(wheel);
            RefreshWheels();
            _toaster?.LongAlert(AppResources.Newwheelcreated);
            // Selects the new wheel through the setter. If several wheels share the name, the
            // first is chosen, and the setter still refuses while measuring.
            WheelSelectionIndex = _wheels.FindIndex(w => w.Name == name);
            return wheel;
        }

        #endregion

        #region Developers passcode

        /// <summary>
        /// Opens the passcode popup and applies the code entered.
        /// </summary>
        public async Task EnterPasscode()
        {
            var popup = new DevelopersPopupPage();
            await PopupNavigation.Instance.PushAsync(popup);
            // The code is read after the popup closes, however it was closed.
            await popup.PopupClosedTask;
            ApplyPasscode(popup.GetCode());
        }

        /// <summary>
        /// Each code opens its own level; any other text, the cancel text included, changes
        /// nothing.
        /// </summary>
        public bool ApplyPasscode(string code)
        {
            int level;
            if (code == Constants.DEVELOPERS_PASSCODE)
                level = (int)SecurityLevels.Developer;
            else if (code == Constants.OPERATIONS_PASSCODE)
                level = (int)SecurityLevels.Operations;
            else
                return false;
            // The level is stored before SecurityLevel is raised, because that property reads the
            // preference.
            Preferences.Set(Constants.PREF_USERSECURITYLEVEL, level);
            // The operations code turns developer mode off.
            DevelopersMode = level == (int)SecurityLevels.Developer;
            OnPropertyChanged(nameof(SecurityLevel));
            // The menu shows the entries of the new level.
            (Application.Current?.MainPage as Views.MainPage)?.UpdateMenu();
            return true;
        }

        #endregion

        #region Checks

        private bool RefusedWhileMeasuring(string property)
        {
            // Nothing is refused while no measurement runs.
            if (!Globals.Measuring)
                return false;
            Refuse(property, AppResources.SettingsChangedWhileMeasuring);
            return true;
        }

        /// <summary>
        /// False only for External GPS and the total station, whose positions need the wheel
        /// trigger.
        /// </summary>
        private static bool PositioningAllowsTrigger(int positioning) =>
            positioning != (int)PositioningSettingType.ExernalGnss && positioning != (int)PositioningSettingType.TotalStation;

        /// <summary>
        /// The total station gets its own message, and External GPS gets the other.
        /// </summary>
        private static string PositioningNeedsWheelMessage(int positioning) =>
            positioning == (int)PositioningSettingType.TotalStation ? AppResources.ExternalTotalStationWheelTrigger : AppResources.ExternalGPSOnlyWheelTrigger;

        /// <summary>
        /// A value below min or above max is refused. The message names the limit with the
        /// field's own min/max text where resx has one, else with the label and minValueIs or
        /// maxValueIs.
        /// </summary>
        private bool InLimits(string property, double value, double min, double max, string label,
            string minText = null, string maxText = null)
        {
            string prefix = label == null ? "" : label + ": ";
            if (value < min)
            {
                // A field's own min or max text takes precedence over the label form. For example,
                // 70 runs gives the run label, the maxValueIs text and 64.
                Refuse(property, minText != null ? $"{minText}: {Format(min)}" : $"{prefix}{AppResources.minValueIs} {Format(min)}");
                return false;
            }
            if (value > max)
            {
                Refuse(property, maxText != null ? $"{maxText}: {Format(max)}" : $"{prefix}{AppResources.maxValueIs} {Format(max)}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Limits arrive as doubles widened from floats, so 0.01f becomes 0.009999999776…; casting
        /// back to float prints "0.01".
        /// </summary>
        private static string Format(double limit) => ((float)limit).ToString(CultureInfo.InvariantCulture);

        private bool TryParse(string property, string text, out int value)
        {
            // The invariant culture with integer style accepts surrounding whitespace and a sign,
            // but no thousands separator.
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                return true;
            // A null message refuses without a toast, and the field just shows the kept value
            // again.
            Refuse(property, null);
            return false;
        }

        private bool TryParse(string property, string text, out float value)
        {
            // Commas become points before parsing, so "0,5" and "0.5" both give 0.5. Null text
            // fails.
            if (float.TryParse(text?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return true;
            Refuse(property, null);
            return false;
        }

        /// <summary>
        /// Shows the message and raises the property again so the field shows the kept value;
        /// raised after the control's own change has finished, as a Picker raised within it sets
        /// the value back and forth without end.
        /// </summary>
        private void Refuse(string property, string message)
        {
            if (message != null)
                _toaster?.LongAlert(message);
            // Posted to the main thread's queue, so the raise comes after the current change has
            // finished.
            Device.BeginInvokeOnMainThread(() => OnPropertyChanged(property));
        }

        #endregion
    }
}
