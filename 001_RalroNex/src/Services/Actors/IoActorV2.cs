/*
 * Controls one connected antenna through the connector as an actor. OnReceived sends each message
 * through HandlePendingMessages, which buffers everything until MsgSystemStarted and replays the
 * buffer when this actor receives MsgConnected, and then dispatches the message to a handler.
 * HandleMsgConnect brings the link up and reschedules itself after any failed step; the ping and
 * battery-voltage handlers also reschedule themselves, and together they watch the link while
 * idle. During a measurement each MsgPoll tells itself again, so Poll keeps reading data;
 * HandleNewTrace and HandleAdditionalData turn that data into stored traces, position records for
 * the data file actor, and battery status. Static timers poll GNSS on thread-pool threads, either
 * from the antenna under the receive lock or from a Bluetooth device, and they share _positionData
 * and the GGA queue with the message handlers.
 */
using System;
using System.Threading.Tasks;
using System.Threading;
using static RalroNex.Services.Cu4ComLib;
using Xamarin.Forms;
using RalroNex.Interfaces;
using RalroNex.Services.Messages;
using RalroNex.Services.Utils;
using RalroNex.Models;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net;
using System.Linq;
using System.Collections;
using Newtonsoft.Json;
using RalroNex.Models.Enums;
using RalroNex.Services.Filters;
using Xamarin.Essentials;

namespace RalroNex.Services.Actors
{
    /// <summary>
    /// Newtonsoft.Json serialises the fields tagged JsonPropertyAttribute, private ones included,
    /// when it serialises the actor. JsonIgnore fields are left out, so connector handles, buffers,
    /// queues and timers never appear in that output. The two static timers declared in this class
    /// are shared by every instance.
    /// </summary>
    public class IoActorV2 : Actor
    {
        /*
        * Actor class for controlling the antenna
        * Uses the ICu4ComConnector to communicate with the
        * antenna, with one actor (called IoActor) per connected antenna.
        *
        */
        #region Private Member Variables
        [JsonIgnore]
        static System.Timers.Timer _gpsPollTimer = new();

        /// <summary>
        /// Child actor created in Initialize, not in the constructor, so it is null until
        /// Initialize has run. It receives traces, position records, trace and PPS time stamps, GGA
        /// text blocks and antenna statistics.
        /// </summary>
        [JsonIgnore]
        private DataFileActor _dataFileActor;
        /// <summary>
        /// Global connector instance. Every call to the antenna goes through it. Most calls come
        /// from the actor's message handling, and internal GPS reads come from the GPS timer thread
        /// while that thread holds the receive lock.
        /// </summary>
        [JsonIgnore]
        private ICu4ComConnector _cu4ComConnector;
        /// <summary>
        /// Shared store. Its IsMeasuring flag, not _measuring, decides whether HandleMsgPoll polls
        /// at all. It also holds sync readiness, the project type and the profile direction and
        /// offset.
        /// </summary>
        [JsonIgnore]
        private IDataStoreService _dataStore;
        /// <summary>
        /// Requests that could not be handled yet: every message before MsgSystemStarted, plus
        /// requests made while disconnected or after a failed call. HandlePendingMessages re-tells
        /// all of them when MsgConnected arrives. Several handlers first check whether a message of
        /// the same type is already stored, so repeats do not pile up.
        /// </summary>
        [JsonIgnore]
        private Queue<Message> _pendingMessages = new();

        /// <summary>
        /// Upper bound of the idle GGA queue. HandleNonZeroQueue also uses it as the total size
        /// that the padded history should reach.
        /// </summary>
        [JsonIgnore]
        private const int IDLE_GGA_QUEUE_LENGTH = 50;
        /// <summary>
        /// Delay in milliseconds before a failed connect step is retried by rescheduling the same
        /// MsgConnect.
        /// </summary>
        [JsonIgnore]
        private const int CONNECTIONLOST_TIMEOUT_MS = 3000;
        /// <summary>
        /// Sample buffer reused by every ReadTraceData call. The Trace object and MsgTraceReceived
        /// are built from it directly, and MsgTracesReceived gets a ToArray copy of it.
        /// </summary>
        [JsonIgnore]
        private int[] _traceData = new int[4000];
        /// <summary>
        /// Filled by ReadAdditionalData. HandleAdditionalData reads its words by index according to
        /// elemId. The antenna GGA case reinterprets all of its bytes as text.
        /// </summary>
        [JsonIgnore]
        private uint[] _addData = new uint[200];

        /// <summary>
        /// Last voltage broadcast for each of the two slots, with -1 meaning unknown. A new reading
        /// is broadcast when it differs from this value by 0.1 V or more, or when the slot's
        /// _nextBatteryStatusUpdate has passed.
        /// </summary>
        [JsonIgnore]
        private float[] _previousVoltages = null;

        /// <summary>
        /// Last wheel distance that was sent. MsgWheelPosition goes out only when the distance
        /// changes. It is set back to 0 on every successful start.
        /// </summary>
        [JsonIgnore]
        private uint _previousWheelPosition;


        /// <summary>
        /// False until MsgSystemStarted arrives. Until then OnReceived handles nothing, and
        /// HandlePendingMessages stores every incoming message.
        /// </summary>
        [JsonPropertyAttribute]
        private bool _systemStarted = false;

        /// <summary>
        /// The actor's own measuring flag. A start attempt and MsgMeasuringStarted set it;
        /// MsgMeasuringStopped and a failed start clear it. Settings changes and connects are
        /// refused while it is set, and PollGps chooses its path by it. It is separate from
        /// _dataStore.IsMeasuring.
        /// </summary>
        [JsonPropertyAttribute]
        private bool _measuring = false;

        /// <summary>
        /// Set by MsgInitSync. MsgStopSync and a successful start clear it. Its value travels in
        /// every MsgCorData. While it is set, Poll writes no position records unless the
        /// positioning setting is AntennaGnss.
        /// </summary>
        [JsonPropertyAttribute]
        private bool _syncInProgress = false;

        /// <summary>
        /// Header of the last trace read. Its traceNr drives the record logic in HandleNewTrace,
        /// and its nSamples sizes the background filters.
        /// </summary>
        [JsonIgnore]
        private Cu4ComLib.TraceDataRecord _traceDataRecord = new Cu4ComLib.TraceDataRecord();
        /// <summary>
        /// The elemId of the last additional-data read picks the decoding branch in
        /// HandleAdditionalData.
        /// </summary>
        [JsonIgnore]
        private Cu4ComLib.AddDataRecord _addDataRecord = new Cu4ComLib.AddDataRecord();
        [JsonIgnore]
        private Cu4ComLib.CollectErrorMsg _collectErrorMsg = new Cu4ComLib.CollectErrorMsg();
        /// <summary>
        /// Set when StartMeasurement succeeds, so that HandleNewTrace screens the first trace. It
        /// stays set until a trace numbered below 10 has been accepted.
        /// </summary>
        [JsonPropertyAttribute]
        private bool _measuringJustStarted = false;

        /// <summary>
        /// Filled by GetTraficData and sent back to whoever asked through MsgGetTrafficData.
        /// </summary>
        [JsonIgnore]
        private Cu4ComLib.TraficData _traficData;

        /// <summary>
        /// Repeat period in milliseconds for traffic data. Any value not above 0, such as the
        /// initial -1, stops the self-rescheduling.
        /// </summary>
        [JsonPropertyAttribute]
        private int _trafficDataInterval = -1;

        /// <summary>
        /// Antenna settings. Only HandleMsgGetAntennaSettings reads into this field;
        /// HandleMsgConnect reads into a local copy. Model and type choose the voltage levels,
        /// smart-battery handling, PPS support and the GPS output mode.
        /// </summary>
        [JsonPropertyAttribute]
        private Cu4ComLib.AntennaProp _antennaProp = new Cu4ComLib.AntennaProp();
        /// <summary>
        /// Time of the last poll during measuring that returned data, meaning a result above 0.
        /// HandleMsgPoll declares the link lost once this is older than
        /// MEASUREMENT_CONNECTLOST_TIMEMILLISEC.
        /// </summary>
        [JsonIgnore]
        private DateTime _lastReceived = new DateTime(0);
        /// <summary>
        /// Number of the last trace that got a position record. A later trace gets a record only
        /// when its number is higher than this, unless a sync process is running.
        /// </summary>
        [JsonIgnore]
        private uint _lastTraceNrInCorFile = 0;
        /// <summary>
        /// Highest trace number seen in the current measurement. On stop, if it is beyond
        /// _lastTraceNrInCorFile, a closing record is written for it.
        /// </summary>
        [JsonIgnore]
        private uint _lastTraceNr = 0;
        /// <summary>
        /// Position time stamp used for the last record. Without an external device, a new record
        /// is written only after the position time stamp has changed.
        /// </summary>
        [JsonIgnore]
        private DateTime _lastTimeStamp = new DateTime(0);
        /// <summary>
        /// Current position. GGA decoding on the GPS timer thread writes it, and so does antenna
        /// GGA in additional data. Position records read it.
        /// </summary>
        [JsonIgnore]
        private PositionData _positionData = new PositionData();
        /// <summary>
        /// Copy of the position taken when a sync stop succeeds, and cleared again on a successful
        /// start. While it is set, later positions get records only if they are not newer than it,
        /// and the stop record uses it.
        /// </summary>
        [JsonIgnore]
        private PositionData _syncPositionData = null;

        /// <summary>
        /// Static, so the battery-poll throttle is shared by all instances. A MsgGetBatteryVoltage
        /// that arrives within BATTERYVOLTAGE_POLLINTERVAL_MILLISEC of the last accepted one is
        /// only rescheduled.
        /// </summary>
        [JsonIgnore]
        private static DateTime _lastGetBatteryCall = DateTime.UtcNow;
        /// <summary>
        /// Set to the time of the last external NMEA read that returned strings.
        /// </summary>
        [JsonIgnore]
        private DateTime _lastCheckedGnssPosition = new DateTime(0);
        /// <summary>
        /// Connection, hotspot and antenna-type state. Both the message handlers and the GPS timer
        /// read it. Connected is the flag most handlers check before they call the connector, and
        /// MsgGetAntennaStatus returns this object.
        /// </summary>
        private AntennaStatus _antennaStatus = new AntennaStatus();

        [JsonIgnore]
        IBluetoothService _blueToothService;

        /// <summary>
        /// Fixed GGA positions received while idle, at most 50. When measuring begins, the first
        /// fixed position drains them into the GGA list, so the recording starts with recent
        /// history.
        /// </summary>
        [JsonIgnore]
        private Queue<GggaListItem> _ggaQueue = new Queue<GggaListItem>();

        /// <summary>
        /// Candidate antenna addresses found by IsHotspotActive. HandleMsgConnect goes through them
        /// in turn using _ipIndex. Rebuilding and clearing the list happen under
        /// _ipAddressListLock.
        /// </summary>
        [JsonIgnore]
        private List<string> _ipAddressList = new List<string>();

        [JsonIgnore]
        private object _ipAddressListLock = new object();

        /// <summary>
        /// Round-robin position in _ipAddressList. It is taken modulo the count before use, so a
        /// shorter list cannot be indexed past its end. Example: with 3 addresses and _ipIndex at
        /// 4, index 1 is used and _ipIndex becomes 2.
        /// </summary>
        [JsonIgnore]
        private int _ipIndex = 0;

        [JsonIgnore]
        private readonly IProjectService _projectService;

        /// <summary>
        /// Antenna millisecond counter captured at trace 1. The time of each later trace is
        /// _traceTimeStart plus that trace's counter minus this value.
        /// </summary>
        [JsonIgnore]
        private uint _cuTimeOffset;

        /// <summary>
        /// Phone UTC time of the first trace recorded with an external positioning device, or 0
        /// until then. It is reset on every successful start.
        /// </summary>
        [JsonIgnore]
        private DateTime _traceTimeStart = new DateTime(0);

        [JsonIgnore]
        private long _antennaTraceTimeOffset = 0;

        [JsonIgnore]
        private readonly IPositionService _positionService;

        /// <summary>
        /// Address the library was last initialised with successfully. The all-zero address means
        /// none has worked yet, which brings in the growing init delay and a new InitComLib.
        /// </summary>
        [JsonIgnore]
        private string _lastUsedIpAddress = null;

        /// <summary>
        /// The device's Wi-Fi address, taken from the Bluetooth service. It is excluded from the
        /// hotspot candidates on Android 11 and above.
        /// </summary>
        [JsonIgnore]
        string _wifiIp = "";

        /// <summary>
        /// Last Bluetooth state seen by CheckBluetoothConnection. Each change is logged and acted
        /// on once instead of on every tick.
        /// </summary>
        [JsonIgnore]
        bool _blueToothConnected = false;

        /// <summary>
        /// Sliding window of recent traces used by ApplyBackgroundRemoval. It is emptied on every
        /// start attempt, so the next call rebuilds its setup.
        /// </summary>
        [JsonIgnore]
        Queue<Trace> _backgroundRemovalQueue = new Queue<Trace>();
        /// <summary>
        /// Ramp positions, sample window, ramp factors and running averages that
        /// ApplyBackgroundRemoval keeps between calls. All of them are set up again whenever its
        /// queue is empty.
        /// </summary>
        [JsonIgnore]
        int[] _backgroundRemovalRampPositions = null;
        [JsonIgnore]
        int _backgroundRemovalSampleStart = 0;
        [JsonIgnore]
        int _backgroundRemovalSampleEnd = 0;
        [JsonIgnore]
        int _backgroundRemovalFilterLength = 0;
        [JsonIgnore]
        float[] _backgroundRampFactors = null;
        [JsonIgnore]
        long[] _backgroundRemovalSampleAverage = null;
        /// <summary>
        /// Filter used by ApplyRampedBgRemoval. It is created from the first trace it sees and set
        /// to null on start, so each measurement builds its background from its own traces.
        /// </summary>
        [JsonIgnore]
        RampedBackgroundRemoval _rampedBackgroundRemoval = null;
        #endregion
        /// <summary>
        /// Two slots, index 0 and 1. Smart-battery bank numbers are the slot plus 1, and battery
        /// additional data carries the bank, so subtracting 1 gives the slot.
        /// </summary>
        [JsonIgnore]
        private BatteryStatus[] _batteryStatus = null;
        /// <summary>
        /// For each slot, the time after which an unchanged voltage is broadcast anyway, which is 2
        /// s after the last broadcast. It is set to 0 when a battery goes silent, so the next
        /// reading is sent at once.
        /// </summary>
        [JsonIgnore]
       
        private DateTime[] _nextBatteryStatusUpdate = null;
        /// <summary>
        /// Limits antenna temperature statistics to one every five minutes. The idle battery read
        /// and the measuring additional data share this limit.
        /// </summary>
        [JsonIgnore]
        private DateTime _nextAntennaStatsUpdate = DateTime.UtcNow;
        /// <summary>
        /// Next time Poll sends a ping during measuring.
        /// </summary>
        [JsonIgnore]
        private DateTime _timeForPing = DateTime.UtcNow;

        /// <summary>
        /// Next time Poll re-evaluates the GNSS status during measuring.
        /// </summary>
        [JsonIgnore]
        private DateTime _timeForGnssStatus = DateTime.UtcNow;

        /// <summary>
        /// Time of the last successful idle ping. A failed ping declares the link lost only once
        /// this is older than PINGCONNECTION_TIMEOUT_MILLISEC. It starts at 0, so a failed ping
        /// before any success disconnects at once.
        /// </summary>
        [JsonIgnore]
        private DateTime _lastPing = new DateTime(0);

        /// <summary>
        /// Chooses which extra smart-battery field ReadBatteryStatusAdditionalInfo reads next.
        /// Values 1 to 8 read a field, and any other value resets the rotation.
        /// </summary>
        [JsonIgnore]
        private int _batteryInfoIndex;
        /// <summary>
        /// Wait in milliseconds before InitComLib while no address has worked. It starts at 5000,
        /// grows by 1000 per attempt up to 25000, and goes back to 5000 after a complete connect.
        /// </summary>
        [JsonIgnore]
        private int _initComlibDelay;

        /// <summary>
        /// Fetches the global service instances. It sizes the per-slot battery arrays for two
        /// slots, with voltages at -1 (unknown) and update times due now. It then starts the shared
        /// GPS poll timer.
        /// </summary>
        public IoActorV2()
        {
            _cu4ComConnector = DependencyService.Get<ICu4ComConnector>(DependencyFetchTarget.GlobalInstance);
            _dataStore = DependencyService.Get<IDataStoreService>(DependencyFetchTarget.GlobalInstance);
            _blueToothService = DependencyService.Get<IBluetoothService>(DependencyFetchTarget.GlobalInstance);
            _projectService = DependencyService.Get<IProjectService>(DependencyFetchTarget.GlobalInstance);
            _positionService = DependencyService.Get<IPositionService>(DependencyFetchTarget.GlobalInstance);
            _lastReceived = new DateTime(0);
            _lastCheckedGnssPosition = new DateTime(0);
            _antennaStatus = new AntennaStatus();
            _blueToothConnected = false;
            _positionData = new PositionData();
            _syncPositionData = null;
            _ggaQueue = new Queue<GggaListItem>();
            _ipAddressListLock = new object();
            _ipAddressList = new List<string>();
            _ipIndex = 0;
            _rampedBackgroundRemoval = null;
            _timeForPing = DateTime.UtcNow;
            _timeForGnssStatus = DateTime.UtcNow;
            _lastPing = new DateTime(0);
            _previousVoltages = new float[2];
            _nextBatteryStatusUpdate = new DateTime[2];
            _nextAntennaStatsUpdate = DateTime.UtcNow;

            _batteryStatus = new BatteryStatus[2];
            for (int i = 0; i < 2; i++)
            {
                _batteryStatus[i] = new BatteryStatus(i);
                _previousVoltages[i] = -1;
                _nextBatteryStatusUpdate[i] = DateTime.UtcNow;
            }

            InitGpsPoll();
        }

        /// <summary>
        /// Called from the constructor, so the timer runs from the moment the actor is created,
        /// before Initialize and before MsgSystemStarted. PollGps checks the connection and
        /// measuring state itself on every tick.
        /// </summary>
        public void InitGpsPoll()
        {
            bool antennaGnss = Globals.PositioningSetting == PositioningSettingType.AntennaGnss;
            _gpsPollTimer.Interval = antennaGnss ? 49 : 200;
            // The timer is static and each instance adds a handler. Elapsed fires on a thread-pool
            // thread, so PollGps runs alongside the actor's message handling; it polls the antenna
            // only when no message is being handled.
            _gpsPollTimer.Elapsed += PollGps;
            _gpsPollTimer.AutoReset = true;
            _gpsPollTimer.Start();
        }

        [JsonIgnore]
        static System.Timers.Timer _validInternalNmeaStrTimer = new();
        /// <summary>
        /// Starts a repeating 20 s timer whose ticks send the current GPS mode to the antenna
        /// again. TriggerInternalGpsIfNeeded calls this only while the timer is not enabled, and
        /// stops the timer once a fixed GGA arrives. Each call adds another handler to the static
        /// timer.
        /// </summary>
        public void InitInternalGpsCheck()
        {

            _validInternalNmeaStrTimer.Interval = 20000;
            _validInternalNmeaStrTimer.Elapsed += EnableInternalGPS;
            _validInternalNmeaStrTimer.AutoReset = true;
            _validInternalNmeaStrTimer.Start();

        }

        /// <summary>
        /// Runs on a timer thread. The result and message are discarded, so a failed resend is not
        /// logged.
        /// </summary>
        private void EnableInternalGPS(object source, System.Timers.ElapsedEventArgs e)
        {
            UpdateAntennaGpsState(out int result, out string message);
        }



        /// <summary>
        /// Creates the data file child actor, subscribed to trace and antenna-setting messages, and
        /// logs device and version details. No connection is made here; the first MsgConnect is
        /// handled when MsgSystemStarted arrives.
        /// </summary>
        public override void Initialize(Actor parent, ActorSystem actorsystem)
        {
            base.Initialize(parent, actorsystem);
            // The all-zero address marks that no antenna address has worked yet, so the first
            // connect waits and calls InitComLib.
            _lastUsedIpAddress = "0.0.0.0";
            _wifiIp = "";
            // Takes the major OS version from the text before the first dot; for example "11.0"
            // gives 11. A version without a dot throws here and is ignored, which leaves
            // AndroidVersion unchanged; IsHotspotActive parses it again while it is 0.
            try
            {
                String androidVersion = Xamarin.Essentials.DeviceInfo.Version.ToString();
                androidVersion = androidVersion.Substring(0, androidVersion.IndexOf('.'));
                Globals.AndroidVersion = Convert.ToInt32(androidVersion);
            }
            catch { }
            _dataFileActor = CreateActor<DataFileActor>(actorsystem);
            _dataFileActor.Subscribe(typeof(MsgTracesReceived));
            _dataFileActor.Subscribe(typeof(MsgAntennaSettings));


            System.LogActorStateChange(this);
            // The first connect attempt without a known address waits 5 s before calling
            // InitComLib.
            _initComlibDelay = 5000;
            string comLibVersion = _cu4ComConnector.GetComLibVersion();
            string appVersion = DependencyService.Get<IAppVersion>(DependencyFetchTarget.GlobalInstance).GetVersion() ?? "";
            Globals.AppVersion = appVersion;
            System.Log(SEVERITY.Info, "Device Model: " + DeviceInfo.Model + ", Manufacturer: "
                + DeviceInfo.Manufacturer + ", DeviceName: " + DeviceInfo.Name + ", Version:"
                + DeviceInfo.VersionString + ", Platform: " + DeviceInfo.Platform.ToString()
                + ", Idiom: " + DeviceInfo.Idiom.ToString() + ", DeviceType: " + DeviceInfo.DeviceType.ToString(), this);
            System.Log(SEVERITY.Info, "AppVersion: " + appVersion + ", ComLib v" + comLibVersion, this);
        }

        /// <summary>
        /// Before MsgSystemStarted, HandlePendingMessages stores the message and this returns Done.
        /// After it, the switch routes the message by type, and the handler's Done or Final is
        /// passed back to the actor system. Types not listed fall through with Done. State is
        /// checkpointed before handling and logged after it.
        /// </summary>
        protected override int OnReceived(Message m)
        {
            int result = Done;

            System.ActorStateCheckpoint(this, m);

            // Must run before the _systemStarted check, because this call is where the start
            // message sets the flag and triggers the first connect.
            HandlePendingMessages(m);

            if (!_systemStarted)
            {
                return result;
            }

            switch (m)
            {
                // General messages
                case MsgSystemStarted _:
                    {
                        // Already true at this point, because HandlePendingMessages set it, so
                        // this case only returns Final.
                        if (!_systemStarted)
                        {
                            _systemStarted = true;
                        }
                        result = Final;
                        break;
                    }

                // Connection messages
                case MsgConnect msg: { result = HandleMsgConnect(msg); break; }
                case MsgConnected msg: { result = HandleMsgConnected(msg); break; }
                case MsgDisconnect _msg: { result = HandleMsgDisconnect(_msg); break; }
                case MsgDisconnected msg: { result = HandleMsgDisconnected(msg); break; }

                // Measuring messages
                case MsgStartMeasuring msg: { result = HandleMsgStartMeasuring(msg); break; }
                case MsgMeasuringStarted _msg: { result = HandleMsgMeasuringStarted(_msg); break; }
                case MsgSyncStopMeasuring msg: { result = HandleMsgSyncStopMeasuring(msg); break; }
                case MsgStopMeasuring msg: { result = HandleMsgStopMeasuring(msg); break; }
                case MsgMeasuringStopped msg: { result = HandleMsgMeasuringStopped(msg); break; }

                // Sync messages

                case MsgInitSync msg: { result = HandleMsgInitSync(msg); break; }
                case MsgGetSyncState msg: { result = HandleMsgGetSyncState(msg); break; }
                case MsgSyncTraces msg: { result = HandleMsgSyncTraces(msg); break; }
                case MsgStopSync msg: { result = HandleMsgStopSync(msg); break; }

                // Trace messages
                case MsgTracesReceived msg: { result = HandleMsgTracesReceived(msg); break; }
                case MsgStartTrafficData msg: { result = HandleMsgStartTrafficData(msg); break; }
                case MsgStopTrafficData _msg: { result = HandleMsgStopTrafficData(_msg); break; }
                case MsgGetTrafficData msg: { result = HandleMsgGetTrafficData(msg); break; }

                case MsgGetGnssStatus msg: { result = HandleGnssStatus(msg); break; }
                case MsgGetBatteryVoltage msg: { result = HandleGetBatteryVoltage(msg); break; }
                case MsgPingConnection msg: { result = HandleMsgPingConnection(msg); break; }
                case MsgDoKeyTrig msg: { result = HandleDoKeyTrig(msg); break; }
                case MsgPoll msg: { result = HandleMsgPoll(msg); break; }

                case MsgGetAntennaSettings msg: { result = HandleMsgGetAntennaSettings(msg); break; }
                case MsgSetTrigType msg: { result = HandleMsgSetTrigType(msg); break; }
                case MsgUpgrade msg: { result = HandleMsgUpgrade(msg); break; }
                case MsgSetTestPattern msg: { result = OnMsgSetTestPattern(msg); break; }
                case MsgSetFileSamples msg: { result = OnMsgSetFileSamples(msg); break; }
                case MsgSetZeroLevel msg: { result = OnMsgSetZeroLevel(msg); break; }
                case MsgSetRepairMode msg: { result = OnMsgSetRepairMode(msg); break; }
                case MsgGetAntennaStatus msg: { result = OnMsgGetAntennaStatus(msg); break; }
                // This handler returns nothing, so the result stays Done.
                case MsgSetDelayAdjustValue msg: { OnMsgSetDelayAdjustValue(msg); break; }
            }

            System.LogActorStateChange(this, m, false);

            return result;
        }

        private int OnMsgGetAntennaStatus(MsgGetAntennaStatus msg)
        {
            System.Tell(new MsgAntennaStatus(this, _antennaStatus));
            return Done;
        }

        /// <summary>
        /// Refused outright while measuring. When connected it tries up to three times, 300 ms
        /// apart. If every try fails it treats the link as lost, tells MsgDisconnected and returns
        /// Final. On success it asks for the antenna settings, so listeners get the new values.
        /// When disconnected the message is stored and replayed on the next MsgConnected.
        /// </summary>
        private int OnMsgSetFileSamples(MsgSetFileSamples fileSamples)
        {
            int result = -1;

            if (_measuring)
            {
                System.Log(SEVERITY.Error, "Can not set file samples while measuring, message not saved", this);
                return Done;
            }

            if (_antennaStatus.Connected)
            {
                for (int i = 0; i < 3; ++i)
                {
                    result = _cu4ComConnector.SetFileSamples(fileSamples.FileSamples);
                    if (result == 0)
                        break;

                    Task.Delay(300).Wait();
                }

                if (result != 0)
                {
                    System.Tell(new MsgDisconnected(this));
                    System.Log(SEVERITY.Warn, string.Format("SetFileSamples failed, returned {0}, assuming connection lost", result), this);
                    return Final;
                }

                System.Log(SEVERITY.Info, string.Format("Setting file samples to {0}", fileSamples.FileSamples), this);
                System.Tell(new MsgGetAntennaSettings(this));
            }
            else
            {
                System.Log(SEVERITY.Info, "Can not set file samples while disconnected, message saved", this);
                _pendingMessages.Enqueue(fileSamples);
            }

            return Done;
        }

        /// <summary>
        /// Follows the same pattern as file samples. It makes three tries 300 ms apart, then sends
        /// MsgDisconnected and returns Final if all of them fail, or requests a settings refresh on
        /// success. When disconnected the request is stored for the next MsgConnected.
        /// </summary>
        private int OnMsgSetZeroLevel(MsgSetZeroLevel zeroLevel)
        {
            int result = -1;

            if (_measuring)
            {
                System.Log(SEVERITY.Error, "Can not set zero level while measuring, request denied.", this);
                return Done;
            }

            if (_antennaStatus.Connected)
            {
                for (int i = 0; i < 3; ++i)
                {
                    result = _cu4ComConnector.SetZeroLevel(zeroLevel.ZeroLevel);
                    if (result == 0)
                        break;
                    Task.Delay(300).Wait();
                }


                if (result != 0)
                {
                    System.Tell(new MsgDisconnected(this));
                    System.Log(SEVERITY.Warn, string.Format("SetZeroLevel failed, returned {0}, assuming connection lost", result), this);
                    return Final;
                }

                System.Log(SEVERITY.Info, string.Format("Setting zero level to {0}", zeroLevel.ZeroLevel), this);
                System.Tell(new MsgGetAntennaSettings(this));
            }
            else
            {
                System.Log(SEVERITY.Info, "Can not set zero level while disconnected, request queued until connected.", this);
                _pendingMessages.Enqueue(zeroLevel);
            }

            return Done;
        }

        /// <summary>
        /// Passes target, data and size to the connector, with up to three tries 300 ms apart. It
        /// stores nothing when disconnected and sends no MsgDisconnected. It returns the
        /// connector's last result, or -1 when no try was made, directly as the handler result.
        /// </summary>
        private int HandleMsgUpgrade(MsgUpgrade msgUpgrade)
        {
            int result = -1;

            if (_measuring)
            {
                System.Log(SEVERITY.Error, "Can not set trig type while measuring, message not saved", this);
                return Done;
            }

            if (_antennaStatus.Connected)
            {
                for (int i = 0; i < 3; ++i)
                {
                    System.Log(SEVERITY.Info, $"HandleMsgUpgrade: Call Upgrade #{i}", this);
                    result = _cu4ComConnector.Upgrade(msgUpgrade.target, msgUpgrade.data, msgUpgrade.size);
                    System.Log(SEVERITY.Info, $"HandleMsgUpgrade: Upgrade #{i} called, result={result}", this);
                    if (result == 0)
                        break;

                    Task.Delay(300).Wait();
                }
            }

            return result;
        }

        /// <summary>
        /// Each trigger type gets three tries 300 ms apart. If all of them fail, the link is
        /// assumed lost and Final is returned before the data file actor hears of the change. In
        /// every other case the message is forwarded to the data file actor, including when
        /// disconnected, when it is also stored.
        /// </summary>
        private int HandleMsgSetTrigType(MsgSetTrigType trigTypeSettings)
        {
            int result = -1;

            if (_measuring)
            {
                System.Log(SEVERITY.Error, "Can not set trig type while measuring, message not saved", this);
                return Done;
            }

            if (_antennaStatus.Connected)
            {
                switch (trigTypeSettings.TrigType)
                {
                    case TRIGTYPE.Time:
                        for (int i = 0; i < 3; ++i)
                        {
                            result = _cu4ComConnector.SetTrigTypeTime(trigTypeSettings.TrigTime);
                            if (result == 0)
                                break;

                            Task.Delay(300).Wait();
                        }

                        if (result != 0)
                        {
                            System.Tell(new MsgDisconnected(this));
                            System.Log(SEVERITY.Warn, string.Format("SetTrigTypeTime failed, returned {0} assuming connection lost.", result), this);
                            return Final;
                        }

                        System.Log(SEVERITY.Info, $"Setting trig type to TIME: timeInterval={trigTypeSettings.TrigTime} s", this);
                        break;


                    case TRIGTYPE.Wheel:
                        // The connector fills this with the resulting distance between traces; it
                        // is only logged.
                        double distanceInterrval = 0;
                        for (int i = 0; i < 3; ++i)
                        {
                            result = _cu4ComConnector.SetTrigtypeWheel(trigTypeSettings.ResolutionTicks360, trigTypeSettings.WheelCalibr, trigTypeSettings.PointInterval, trigTypeSettings.Direction, ref distanceInterrval);
                            if (result == 0)
                                break;

                            Task.Delay(300).Wait();
                        }

                        if (result != 0)
                        {
                            System.Tell(new MsgDisconnected(this));
                            System.Log(SEVERITY.Info, string.Format("SetTrigtypeWheel returned {0} assuming connection lost.", result), this);
                            return Final;
                        }

                        System.Log(SEVERITY.Info, $"Setting trig type to WHEEL: distanceInterval={distanceInterrval} m", this);
                        break;


                    case TRIGTYPE.Key:
                        for (int i = 0; i < 3; ++i)
                        {
                            result = _cu4ComConnector.SetTrigTypeKey();
                            if (result == 0)
                                break;
                            Task.Delay(300).Wait();
                        }

                        if (result != 0)
                        {
                            System.Tell(new MsgDisconnected(this));
                            System.Log(SEVERITY.Warn, string.Format("SetTrigTypeKey failed, returned {0} assuming connection lost.", result), this);
                            return Final;
                        }

                        System.Log(SEVERITY.Info, "Setting trig type to Key", this);
                        break;
                }


            }
            else
            {
                System.Log(SEVERITY.Info, "Can not set trig type while disconnected, message saved", this);
                _pendingMessages.Enqueue(trigTypeSettings);
            }

            _dataFileActor.Tell(trigTypeSettings);
            return Done;
        }

        /// <summary>
        /// On failure it tells MsgDisconnected but still returns Done. While disconnected only one
        /// test-pattern request is kept: the first one stored stays, and later ones are dropped
        /// until it has been replayed.
        /// </summary>
        private int OnMsgSetTestPattern(MsgSetTestPattern testpattern)
        {
            if (_measuring)
            {
                System.Log(SEVERITY.Error, "Can not set file samples while measuring, message not saved", this);
                return Done;
            }

            if (_antennaStatus.Connected)
            {
                int result = 0;

                for (int i = 0; i < 3; ++i)
                {
                    result = _cu4ComConnector.SetTestPattern(testpattern.Enabled);
                    if (result == 0)
                        break;
                    Task.Delay(300).Wait();
                }

                if (result == 0)
                {
                    System.Log(SEVERITY.Info, $"TestPattern mode set to {testpattern.Enabled}", this);
                }
                else
                {
                    System.Log(SEVERITY.Warn, $"Failed changing TestPattern mode to {testpattern.Enabled}, error code {result}. Assuming connection lost", this);
                    System.Tell(new MsgDisconnected(this));
                }
            }
            else
            {
                System.Log(SEVERITY.Info, "Can not set test pattern while disconnected, message saved", this);
                if (!_pendingMessages.Any(x => x.GetType() == typeof(MsgSetTestPattern)))
                {
                    _pendingMessages.Enqueue(testpattern);
                }
            }

            return Done;
        }

        /// <summary>
        /// Works out the fix level from the positioning setting and from how long ago GNSS data
        /// last arrived. External and total-station sources drop to NoData after 2 s of silence,
        /// and antenna GNSS after 6 s. Connect, the battery poll, Poll during measuring and antenna
        /// GGA handling all call it.
        /// </summary>
        private void CheckGnssStatus()
        {
            // Check Gnss status
            switch (Globals.PositioningSetting)
            {
                case PositioningSettingType.None:
                    {
                        // With no positioning, NotInUse is set only after a refresh request. Any
                        // other value is left as is.
                        if (_positionData.Fix != (int)NmeaFixLevelType.NotInUse && Globals.GnssStatus == NmeaFixLevelType.RefreshRequired)
                        {
                            _positionData.Fix = (int)NmeaFixLevelType.NotInUse;
                        }
                        break;
                    }
                case PositioningSettingType.ExernalGnss:
                case PositioningSettingType.TotalStation:
                    {
                        // A staleness clock that was never set starts now, so the first check
                        // after startup does not report NoData at once. Example: data last seen
                        // 2.5 s ago gives NoData, while 1.5 s ago keeps the decoded fix.
                        if (_positionData.Fix != (int)NmeaFixLevelType.NoData && _positionData.Fix != (int)NmeaFixLevelType.NotConnected)
                        {
                            if (Globals.LastGnssTimeStamp == new DateTime(0))
                            {
                                Globals.LastGnssTimeStamp = DateTime.UtcNow;
                            }

                            if (Globals.LastGnssTimeStamp.AddMilliseconds(2000) < DateTime.UtcNow)
                            {
                                _positionData.Fix = (int)NmeaFixLevelType.NoData;
                            }
                        }

                        // A lost Bluetooth link overrides the time check, whatever the fix was.
                        if (!_blueToothService.IsConnected())
                        {
                            _positionData.Fix = (int)NmeaFixLevelType.NotConnected;
                        }
                        break;
                    }
                case PositioningSettingType.AntennaGnss:
                    {
                        // A refresh request clears the antenna fix to Undefined until new data
                        // arrives.
                        if (Globals.GnssStatus == NmeaFixLevelType.RefreshRequired)
                        {
                            _positionData.Fix = (int)NmeaFixLevelType.Undefined;
                        }

                        // Antenna GNSS also updates the shared current location from the last
                        // decoded position, even right after the fix was set to NoData.
                        if (_positionData.Fix != (int)NmeaFixLevelType.NoData)
                        {
                            if (Globals.LastGnssTimeStamp == new DateTime(0))
                            {
                                Globals.LastGnssTimeStamp = DateTime.UtcNow;
                            }

                            if (Globals.LastGnssTimeStamp.AddMilliseconds(6000) < DateTime.UtcNow)
                            {
                                _positionData.Fix = (int)NmeaFixLevelType.NoData;
                            }

                            Globals.CurrentLocation = new Xamarin.Essentials.Location(_positionData.Latitude, _positionData.Longitude, _positionData.Altitude);
                        }

                        break;
                    }
                default:
                    {
                        // Any other positioning setting marks the fix Undefined.
                        _positionData.Fix = (int)NmeaFixLevelType.Undefined;
                        break;
                    }
            }

            // Only a change is logged and broadcast. Fix values outside the enum are reported as
            // Undefined.
            if (Globals.GnssStatus != (NmeaFixLevelType)_positionData.Fix)
            {
                Globals.GnssStatus = Enum.IsDefined(typeof(NmeaFixLevelType), _positionData.Fix) ? (NmeaFixLevelType)_positionData.Fix : NmeaFixLevelType.Undefined;
                System.Log(SEVERITY.Info, "CheckGnssStatus: GnssStatus updated from " + _antennaStatus.GnssStatus.ToString() + " to " +
                 Globals.GnssStatus.ToString(), this);
                System.Tell(new MsgGnssStatus(this, (int)Globals.GnssStatus));
            }
        }

        /// <summary>
        /// Brings the link up in steps, and each step reschedules this same MsgConnect when it
        /// fails. The steps are the hotspot check (retry in 3 s), choosing an address and calling
        /// InitComLib, Connect plus a battery read to prove the link (retry in 500 ms, forgetting
        /// the address), then ReadSettings and ConfigureAntennaProperties (retry in 3 s). On
        /// success it marks the antenna connected and tells MsgAntennaSettings and MsgConnected.
        /// Nothing happens while measuring.
        /// </summary>
        private int HandleMsgConnect(MsgConnect m)
        {
            int result = -1;
            Cu4ComLib.AntennaProp antennaProp = new Cu4ComLib.AntennaProp();
            if (!_measuring)
            {
                // Already connected: after 100 ms it announces MsgConnected again, which also lets
                // a receiving actor replay its stored requests.
                if (_antennaStatus.Connected)
                {
                    Task.Delay(100).Wait();
                    System.Tell(new MsgConnected(this, _antennaStatus.AntennaType));
                    return Done;
                }

                if (!IsHotspotActive())
                {
                    if (_antennaStatus.Hotspot)
                    {
                        System.Log(SEVERITY.Info, m, "HandleMsgConnect: Hotspot inactived, lastUsedIpAddress:(" + _lastUsedIpAddress + ")", this);
                        _lastUsedIpAddress = "0.0.0.0";
                        _antennaStatus.Hotspot = false;
                    }
                    System.Tell(new MsgMobileHotspotActivated(this, false));
                    CheckGnssStatus();
                    // Attempt to retry in 3 seconds
                    System.Schedule(this, m, CONNECTIONLOST_TIMEOUT_MS);
                    return Done;
                }

                if (!_antennaStatus.Hotspot)
                {
                    System.Log(SEVERITY.Info, m, "HandleMsgConnect: Hotspot activated, lastUsedIpAddress:(" + _lastUsedIpAddress + ")", this);
                    System.Tell(new MsgMobileHotspotActivated(this, true));
                    _antennaStatus.Hotspot = true;
                }

                result = 0;
                string newIpAddress = _lastUsedIpAddress;
                // On Android 11 and above the addresses come from the hotspot scan and are tried
                // one per attempt, in turn. InitComLib runs only when the chosen address differs
                // from the last one that worked.
                if (Globals.AndroidVersion >= 11)
                {
                    lock (_ipAddressListLock)
                    {
                        if (_ipAddressList.Count > 0)
                        {
                            _ipIndex %= _ipAddressList.Count;
                            // The post-increment moves on to the next address for the following
                            // attempt.
                            newIpAddress = _ipAddressList.ToArray()[_ipIndex++];
                        }
                        else
                        {
                            newIpAddress = _lastUsedIpAddress;
                            System.Log(SEVERITY.Info, m, "No IP addresses found, use lastUsedIpAddress(" + newIpAddress + ")", this);
                        }
                    }

                    if (_lastUsedIpAddress != newIpAddress)
                    {
                        System.Log(SEVERITY.Info, m, $"New Ip addresses found. lastUsedIpAddress: {_lastUsedIpAddress}, try ReInitComLib({newIpAddress}) with init delay {_initComlibDelay}", this);
                        // The growing delay applies only while no address has worked yet. Example:
                        // successive attempts wait 5000, 6000, 7000 ms and so on, up to 25000.
                        if (_lastUsedIpAddress == "0.0.0.0")
                        {
                            Task.Delay(_initComlibDelay).Wait();
                            _initComlibDelay = _initComlibDelay >= 25000 ? 25000 : _initComlibDelay + 1000;
                        }
                        result = _cu4ComConnector.InitComLib(newIpAddress);
                        if (result != 0)
                            System.Log(SEVERITY.Warn, m, $"ReInitComLib({newIpAddress}) failed, returned {result}", this);
                        else
                        {
                            _lastUsedIpAddress = newIpAddress;
                            System.Log(SEVERITY.Info, m, $"ReInitComLib({newIpAddress}) success.", this);
                        }
                    }
                }
                else
                {
                    if (_lastUsedIpAddress == "0.0.0.0")
                    {
                        System.Log(SEVERITY.Info, m, $"New Ip addresses found. lastUsedIpAddress: {_lastUsedIpAddress}, try ReInitComLib({newIpAddress}) with init delay {_initComlibDelay}", this);
                        Task.Delay(_initComlibDelay).Wait();
                        _initComlibDelay = _initComlibDelay >= 25000 ? 25000 : _initComlibDelay + 1000;
                        // On Android 10 and lower, the antenna is reached at the fixed hotspot
                        // address unless ANTENNA_IP_ADDRESS names another. Init runs only when
                        // no address has worked yet.
                        newIpAddress = Preferences.Get("ANTENNA_IP_ADDRESS", "192.168.43.1");
                        result = _cu4ComConnector.InitComLib(newIpAddress);
                        if (result != 0)
                            System.Log(SEVERITY.Warn, m, $"ReInitComLib({newIpAddress}) failed, returned {result}", this);
                        else
                        {
                            _lastUsedIpAddress = newIpAddress;
                            System.Log(SEVERITY.Info, m, $"ReInitComLib({newIpAddress}) success.", this);
                        }
                    }
                    // The InitComLib result is overwritten here, so on older versions Connect is
                    // tried whatever InitComLib returned.
                    result = 0;
                }

                if (result == 0)
                {
                    result = _cu4ComConnector.Connect();
                    if (result == 0)
                    {
                        System.Log(SEVERITY.Info, m, "Comlib connect  success", this);
                    }
                }

                // A battery read confirms that the link answers. It gets five tries, and after
                // each failure the wait is 0, 100, 200, 300 and then 400 ms.
                if (result == 0)
                {
                    for (int i = 0; i < 5; i++)
                    {
                        float voltage = 0;

                        result = _cu4ComConnector.GetBatteryVoltage(ref voltage);
                        if (result == 0)
                        {
                            break;
                        }
                        else
                        {
                            System.Log(SEVERITY.Info, m, $"HandleMsgConnect: GetBatteryVoltage returned {result}, retry #{i + 1}", this);
                        }

                        Task.Delay(i * 100).Wait();
                    }
                }

                CheckGnssStatus();

                // Forgetting the address forces InitComLib, together with the init delay, on the
                // next attempt.
                if (result != 0)
                {
                    _lastUsedIpAddress = "0.0.0.0";

                    // Attempt an reconnect in 500msec
                    System.Schedule(this, m, 500);
                    return Done;
                }

                if (!_antennaStatus.Hotspot)
                {
                    System.Tell(new MsgMobileHotspotActivated(this, true));
                    _antennaStatus.Hotspot = true;
                }

                for (int i = 0; i < 5; i++)
                {
                    result = _cu4ComConnector.ReadSettings(ref antennaProp);
                    if (result == 0)
                    {
                        break;
                    }

                    Task.Delay(i * 100).Wait();
                }

                if (result != 0)
                {
                    System.Log(SEVERITY.Warn, m, $"Failed to ReadSettings({newIpAddress}), schedule retry in 3 seconds", this);

                    // Attempt to retry in 3 seconds
                    System.Schedule(this, m, CONNECTIONLOST_TIMEOUT_MS);
                    return Done;
                }

                // The value from the settings is only a first guess. When SetSDCard returns 0 or
                // more, its status replaces that value, with 0 meaning the check passed.
                Globals.SDCardStatus = (int)antennaProp.sd_card_enable;
                System.Log(SEVERITY.Info, m, $"HandleMsgConnect(): SDCardStatus read from settings and set to {Globals.SDCardStatus}", this);

                int status = -1;
                int response = _cu4ComConnector.SetSDCard(true, ref status);
                if (response >= 0)
                {
                    if (status == 0)
                    {
                        System.Log(SEVERITY.Info, m, "HandleMsgConnect(): SDCardStatus check OK", this);
                    }
                    else
                    {
                        System.Log(SEVERITY.Warn, m, $"HandleMsgConnect(): SDCardStatus check return error {status}", this);
                    }
                    Globals.SDCardStatus = status;
                }
                else
                {
                    System.Log(SEVERITY.Info, m, $"HandleMsgConnect(): SDCardStatus read failed, response:  {response}", this);
                }

                for (int i = 0; i < 5; i++)
                {
                    result = _cu4ComConnector.ConfigureAntennaProperties();
                    if (result == 0)
                    {
                        break;
                    }

                    Task.Delay(i * 100).Wait();
                }

                if (result != 0)
                {
                    System.Log(SEVERITY.Warn, m, $"Failed to ConfigureAntennaProperties({newIpAddress}), schedule retry connect in 3 seconds", this);

                    // Attempt to retry in 3 seconds
                    System.Schedule(this, m, CONNECTIONLOST_TIMEOUT_MS);
                    return Done;
                }

                // A complete connect resets the init delay for the next time the link is lost.
                _initComlibDelay = 5000;

                System.Log(SEVERITY.Info, m, "Antenna connected", this);

                SetAntennaStatusConnected();

                // Set default timeInterval if needed
                if (antennaProp.timeInterval == 0)
                {
                    // An antenna time interval of 0 is replaced by the TIMEINTERVAL preference, or
                    // by the default constant. The local settings copy is changed only if the
                    // antenna accepted the new interval, so the MsgAntennaSettings sent next shows
                    // what the antenna has.
                    float defaultTI = Preferences.Get("TIMEINTERVAL", Constants.DEFAULT_TIME_INTERVAL_SEC);
                    for (int i = 0; i < 5; i++)
                    {
                        result = _cu4ComConnector.SetTrigTypeTime(defaultTI);
                        if (result == 0)
                        {
                            break;
                        }

                        Task.Delay(i * 100).Wait();
                        System.Log(SEVERITY.Warn, $"Failed Setting TimeInterval to default:{0.05f}");
                    }
                    if (result == 0)
                    {
                        antennaProp.timeInterval = defaultTI;
                        System.Log(SEVERITY.Debug, $"Setting TimeInterval to default:{0.05f}");
                    }
                }

                System.Tell(new MsgAntennaSettings(this, antennaProp));
                // The antenna type is derived from model and type and travels in MsgConnected.
                _antennaStatus.AntennaType = AntennaModels.GetAntennaModel(antennaProp.model, antennaProp.type);
                System.Log(SEVERITY.Debug, m, "Connect() and GetUnitVersion() returned 0, Tell(MsgConnected)", this);
                System.Tell(new MsgConnected(this, _antennaStatus.AntennaType));
            }
            return Done;
        }

        /// <summary>
        /// HandlePendingMessages has already re-told the stored requests before this runs. This
        /// forwards the connection to the data file actor and, during a measurement, sends a
        /// MsgPoll so that polling continues.
        /// </summary>
        private int HandleMsgConnected(MsgConnected m)
        {
            _dataFileActor.Tell(m);
            if (_dataStore.IsMeasuring)
            {
                this.Tell(new MsgPoll(this));
            }
            return Done;
        }

        private int HandleMsgDisconnect(MsgDisconnect m)
        {
            System.Log(SEVERITY.Warn, m, "MsgDisconnect should not be used", this);
            return Done;
        }

        /// <summary>
        /// Clears both battery slots and flags the GPS mode to be sent again. It then tells this
        /// actor a MsgConnect, so every disconnect starts a new connect cycle.
        /// </summary>
        private int HandleMsgDisconnected(MsgDisconnected m)
        {
            System.Log(SEVERITY.Info, m, "HandleMsgDisconnected: Set connected=false", this);
            _antennaStatus.Connected = false;
            _batteryStatus[0].ClearValues();
            _batteryStatus[1].ClearValues();
            // PositionSettingUpdated makes the next battery poll send the GPS mode to the antenna
            // again.
            Globals.PositionSettingUpdated = true;
            Tell(new MsgConnect(this));
            return Done;
        }

        /// <summary>
        /// Also flags the GPS mode to be sent again on the next battery poll.
        /// </summary>
        private void SetAntennaStatusConnected()
        {
            _antennaStatus.Connected = true;
            Globals.PositionSettingUpdated = true;
        }

        /// <summary>
        /// Keeps the hotspot flag and its broadcast in step with the device. When the hotspot is up
        /// it also asks for a connect, which HandleMsgConnect ignores while _measuring is set.
        /// </summary>
        private void CheckHotspotDuringMeasurement()
        {
            if (!IsHotspotActive())
            {
                if (_antennaStatus.Hotspot)
                {
                    _antennaStatus.Hotspot = false;
                    System.Tell(new MsgMobileHotspotActivated(this, false));
                }
            }
            else
            {
                if (!_antennaStatus.Hotspot)
                {
                    System.Tell(new MsgMobileHotspotActivated(this, true));
                    _antennaStatus.Hotspot = true;
                }
                System.Tell(new MsgConnect(this));
            }
        }

        /// <summary>
        /// The measuring poll loop: each MsgPoll polls once and tells itself again, so polling
        /// continues until _dataStore.IsMeasuring is cleared. A result of 0 or below means no data.
        /// Negative results skip the 10 ms pause. A positive bit mask refreshes _lastReceived and,
        /// if the link had been marked lost, marks it connected and announces MsgConnected.
        /// </summary>
        private int HandleMsgPoll(MsgPoll msg)
        {
            if (_dataStore.IsMeasuring)
            {
                int result = Poll(msg);


                if (result <= 0)
                {
                    if (result >= 0)
                        Task.Delay(10).Wait();

                    // The link is declared lost only after MEASUREMENT_CONNECTLOST_TIMEMILLISEC
                    // without data, and never while a sync search or sync is running. The address
                    // list is cleared so that the next hotspot scan rebuilds it.
                    if (_antennaStatus.Connected && _lastReceived.AddMilliseconds(Constants.MEASUREMENT_CONNECTLOST_TIMEMILLISEC) < DateTime.UtcNow && Globals.SyncState != SyncStates.SEARCH && Globals.SyncState != SyncStates.SYNC)
                    {
                        System.LogDebug(SEVERITY.Info, null, "HandleMsgPoll: Set connected=false", this);
                        _antennaStatus.Connected = false;
                        lock (_ipAddressListLock)
                        {
                            _ipAddressList.Clear();
                        }
                        this.System.Tell(new MsgDisconnected(this));
                    }

                    if (!_antennaStatus.Connected)
                        CheckHotspotDuringMeasurement();

                    // IsQueued keeps a second MsgPoll from being queued behind one that is already
                    // waiting.
                    if (!IsQueued(msg))
                        Tell(msg);
                    return Done;
                }

                _lastReceived = DateTime.UtcNow;

                if (!_antennaStatus.Connected)
                {
                    CheckHotspotDuringMeasurement();
                    SetAntennaStatusConnected();
                    Task.Delay(100).Wait();
                    System.Tell(new MsgConnected(this, _antennaStatus.AntennaType));
                }

                // After data arrives, the next poll is told without the pause and without the
                // queue check.
                Tell(msg);
            }
            return Done;
        }

        /// <summary>
        /// Probes the link with a battery read and reconnects if that fails. It then starts the
        /// sync on the antenna whatever either result was, sets _syncInProgress and stores the
        /// reported sync state. State numbers outside SyncStates become NOTSET.
        /// </summary>
        private int HandleMsgInitSync(MsgInitSync msg)
        {
            float voltage = 0;
            int result = _cu4ComConnector.GetBatteryVoltage(ref voltage);
            if (result != 0)
            {
                System.Log(SEVERITY.Warn, msg, $"HandleMsgInitSync(): GetBatteryVoltage returned {result}", this);
                result = _cu4ComConnector.Connect();
                if (result == 0)
                {
                    System.Log(SEVERITY.Info, msg, $"HandleMsgInitSync: Connect() success", this);
                }
                else
                {
                    System.Log(SEVERITY.Warn, msg, $"HandleMsgInitSync: Connect() failed", this);
                }
            }
            else
            {
                System.Log(SEVERITY.Info, msg, $"HandleMsgInitSync(): GetBatteryVoltage returned {result}, Voltage: {voltage}", this);
            }

            result = _cu4ComConnector.InitSync();
            if (result != 0)
            {
                System.Log(SEVERITY.Warn, msg, $"HandleMsgInitSync(): InitSync returned {result}", this);
            }
            else
            {
                System.Log(SEVERITY.Info, msg, $"HandleMsgInitSync(): InitSync returned {result}", this);
            }

            _syncInProgress = true;
            result = _cu4ComConnector.GetSyncState();
            System.Log(SEVERITY.Info, msg, "HandleMsgInitSync(): GetSyncState() returned " + ((SyncStates)result).ToString(), this);
            Globals.SyncState = (SyncStates)(Enum.IsDefined(typeof(SyncStates), result) ? result : (int)SyncStates.NOTSET);
            return Done;
        }

        /// <summary>
        /// Sets SEARCH and returns at once. The sync request runs on a thread-pool task, which
        /// writes the final state to Globals.SyncState when it ends, so the DONE log marks the
        /// start, not the end. While the state is SEARCH or SYNC, HandleMsgPoll does not declare
        /// the link lost.
        /// </summary>
        private int HandleMsgSyncTraces(MsgSyncTraces msg)
        {
            System.Log(SEVERITY.Info, msg, $"HandleMsgSyncTraces in IoActor: StartPos: {msg.StartPos}, StopPos: {msg.StopPos}", this);
            Globals.SyncState = SyncStates.SEARCH;
            string strErr = "";
            Task.Run(() =>
            {
                int sdCardCounter = 1;
                bool redo = true;
                int syncState = 0;

                // Only the SD card error sets redo, so SyncTraces is called at most three times.
                // For OK, repeated calls and SD timeout, the break leaves the switch and the real
                // state is read from the antenna. Every other response uses continue, which skips
                // that read and ends the loop with the current syncState.
                while (redo)
                {
                    int response = _cu4ComConnector.SyncTraces(msg.StartPos, msg.StopPos, ref strErr);
                    redo = false;
                    System.Log(response != 0 ? SEVERITY.Warn : SEVERITY.Info, msg, $"SyncTraces(() returned {response}: {strErr}", this);
                    switch (response)
                    {
                        case (int)CU4ComStatus.DATACOLLECT_ERROR_REPEATEDCALLS:
                        case (int)CU4ComStatus.DATACOLLECT_ERROR_SD_CARD_TIMEOUT:
                            break;
                        case (int)CU4ComStatus.DATACOLLECT_ERROR_MISSING_TRACE:
                            {
                                System.Log(SEVERITY.Info, msg, $"Some or all traces in SyncTraces({msg.StartPos},{msg.StopPos}) was not found, probably overspeed", this);
                                Globals.SyncMissingTracesFound = true;
                                syncState = (int)SyncStates.FINISHED_ERROR;
                                // Continue skips the state query, so the explicit FINISHED_ERROR
                                // (or the initial 0) becomes the final state.
                                continue;
                            }
                        case (int)CU4ComStatus.DATACOLLECT_ERROR_SD_CARD:
                            {
                                System.Log(SEVERITY.Warn, msg, $"SD Card error recevied from SyncTraces, try #{sdCardCounter}", this);
                                sdCardCounter++;
                                // Try SyncTraces() again after a while in case the SD card has weak contact
                                if (sdCardCounter <= 3)
                                {
                                    redo = true;
                                    continue;
                                }
                                System.Log(SEVERITY.Info, msg, $"SyncTraces({msg.StartPos},{msg.StopPos}) failed due to SD card read failure", this);
                                Globals.SyncSDCardReadFailure = true;
                                syncState = (int)SyncStates.FINISHED_ERROR;
                                continue;
                            }
                        // These leave syncState at its starting value 0, which then passes through
                        // the same IsDefined check as any other value.
                        case (int)CU4ComStatus.DATACOLLECT_ERROR_NOTCONNECTED:
                        case (int)CU4ComStatus.DATACOLLECT_ERROR_TIMEOUT:
                            {
                                System.Log(SEVERITY.Error, msg, $"Unexpected response from SyncTraces: {response}", this);
                                continue;
                            }
                        default:
                            {
                                if (response == (int)CU4ComStatus.DATACOLLECT_OK)
                                {
                                    break;
                                }
                                else
                                {
                                    System.Log(SEVERITY.Error, msg, $"Unexpected response from SyncTraces: {response}", this);
                                    continue;
                                }
                            }
                    }
                    syncState = _cu4ComConnector.GetSyncState();
                }

                Globals.SyncState = (SyncStates)(Enum.IsDefined(typeof(SyncStates), syncState) ? syncState : (int)SyncStates.NOTSET);
            });
            System.Log(SEVERITY.Info, msg, "HandleMsgSyncTraces in IoActor: DONE", this);
            return Done;
        }

        /// <summary>
        /// Reads the state only when connected; otherwise the stored state stays as it was.
        /// </summary>
        private int HandleMsgGetSyncState(MsgGetSyncState msg)
        {
            if (_antennaStatus.Connected)
            {
                int result = _cu4ComConnector.GetSyncState();
                System.Log(SEVERITY.Info, msg, $"HandleMsgGetSyncState(): GetSyncState returned {result}", this);
                Globals.SyncState = (SyncStates)(Enum.IsDefined(typeof(SyncStates), result) ? result : (int)SyncStates.NOTSET);
            }
            else
            {
                System.Log(SEVERITY.Error, msg, "HandleMsgGetSyncState() ignored since antennastatus is not connected", this);
            }

            return Done;
        }

        /// <summary>
        /// The stored state is forced to NOTSET whatever StopSync returns, and _syncInProgress is
        /// cleared.
        /// </summary>
        private int HandleMsgStopSync(MsgStopSync msg)
        {
            int result = _cu4ComConnector.StopSync();
            System.Log(SEVERITY.Info, msg, "HandleMsgStopSync : StopSync() returned " + ((SyncStates)result).ToString(), this);
            Globals.SyncState = SyncStates.NOTSET;
            _syncInProgress = false;
            return Done;
        }

        /// <summary>
        /// Sends a key trigger up to five times with no delay between tries, stopping at the first
        /// 0. Five failures are not reported. When disconnected it tells MsgDisconnected, which
        /// starts a new connect cycle.
        /// </summary>
        private int HandleDoKeyTrig(MsgDoKeyTrig msg)
        {
            if (_antennaStatus.Connected)
            {
                for (int i = 0; i < 5; i++)
                {
                    int result = _cu4ComConnector.DoTrigKey();
                    if (result == 0)
                        break;
                }
            }
            else
            {
                if (!_antennaStatus.Connected)
                {
                    System.Tell(new MsgDisconnected(this));
                }
            }

            return Done;
        }

        private int HandleGnssStatus(MsgGetGnssStatus msg)
        {
            // This always reports Undefined, without asking the antenna.
            int gnssStatus = (int)NmeaFixLevelType.Undefined;
            System.Tell(new MsgGnssStatus(this, gnssStatus));

            return Done;
        }

        /// <summary>
        /// Maps the voltage linearly between the model's empty and full voltages and clamps the
        /// result to 0..100. Example: empty 10 V, full 12 V and a reading of 11.5 V give 100 * 1.5
        /// / 2 = 75. A reading below empty gives 0 without dividing.
        /// </summary>
        private int CalculatePercentLeft(float batteryVoltage)
        {
            int percentLeft = -1;
            AntennaModels.GetAntennaVoltageLevels(out float fullVoltage, out float emptyVoltage, _antennaProp.model, _antennaProp.type);

            if (batteryVoltage < emptyVoltage)
            {
                percentLeft = 0;
            }
            else
            {
                percentLeft = (int)(100 * (batteryVoltage - emptyVoltage) / (fullVoltage - emptyVoltage));
                percentLeft = percentLeft < 0 ? 0 : percentLeft;
                percentLeft = percentLeft > 100 ? 100 : percentLeft;
            }

            return percentLeft;
        }

        /// <summary>
        /// Checks the link every PINGCONNECTION_POLLINTERVAL_MILLISEC while idle and not upgrading
        /// firmware. A failed ping disconnects only once the last success is older than
        /// PINGCONNECTION_TIMEOUT_MILLISEC. When disconnected it asks for a connect unless one is
        /// already queued. The smart-battery poll also calls it directly with a new message, and it
        /// always returns 0.
        /// </summary>
        private int HandleMsgPingConnection(MsgPingConnection msg)
        {
            try
            {
                if (!_measuring)
                {
                    if (_antennaStatus.Connected)
                    {
                        if (!Globals.IsUpgradingFirmware)
                        {
                            Globals.PingInProgress = true;
                            if (!_blueToothService.IsConnecting())
                            {
                                if (_cu4ComConnector.Ping(true) != 0)
                                {
                                    if (_lastPing.AddMilliseconds(Constants.PINGCONNECTION_TIMEOUT_MILLISEC) < DateTime.UtcNow)
                                    {
                                        System.Log(SEVERITY.Info, $"HandlePingConnection: Set connected=false, since lastPing {_lastPing.ToString("hh:mm:ss.fff")} added {Constants.PINGCONNECTION_TIMEOUT_MILLISEC} < {DateTime.UtcNow.ToString("hh:mm:ss.fff")} ", this);
                                        _antennaStatus.Connected = false;
                                        System.Tell(new MsgDisconnected(this));
                                    }
                                }
                                else
                                {
                                    _lastPing = DateTime.UtcNow;
                                }
                            }
                        }
                    }
                    else if (!_queue.Any(m => m.GetType() == typeof(MsgConnect)))
                    {
                        System.Tell(new MsgConnect(this));
                    }
                }
            }
            catch (Exception e)
            {
                System.Log(SEVERITY.Warn, "HandlePingConnection: Exception " + e.Message, this);
            }

            try
            {
                if (!IsQueued(msg))
                    System.Schedule(this, msg, Constants.PINGCONNECTION_POLLINTERVAL_MILLISEC);
            }
            catch (Exception ex)
            {
                System.Log(SEVERITY.Warn, "HandlePingConnection: Reschedule Exception " + ex.Message, this);
            }

            // Both blocks catch every exception, so this flag is cleared on every path.
            Globals.PingInProgress = false;

            return 0;
        }

        /// <summary>
        /// Reads one extra field per call, chosen by _batteryInfoIndex, so one full round takes
        /// nine calls: eight reads and one reset call. A raw 0xFFFF is stored as MinValue, and
        /// milli-unit values are divided by 1000. Both slots share the index, so with two batteries
        /// each slot gets every other field.
        /// </summary>
        private void ReadBatteryStatusAdditionalInfo(uint slot, uint bank)
        {
            int value = 0;
            try
            {
                switch (_batteryInfoIndex)
                {
                    case 1: // current
                        if (_cu4ComConnector.ReadBatteryBank(bank, (uint)ELEM_V2_ID_BATTERY_BANK.ELEM_V2_ID_INDEX_BATTERY_BANK_CURRENT, ref value) == (int)CU4ComStatus.DATACOLLECT_OK)
                        {
                            _batteryStatus[slot].BatteryCurrent = value != 0xFFFF ? value / 1000f : float.MinValue;
                            _batteryStatus[slot].LastUpdated = DateTime.UtcNow;
                        }
                        break;
                    case 2: // remaining Capacity
                        if (_cu4ComConnector.ReadBatteryBank(bank, (uint)ELEM_V2_ID_BATTERY_BANK.ELEM_V2_ID_INDEX_BATTERY_BANK_CAPACITY, ref value) == (int)CU4ComStatus.DATACOLLECT_OK)
                        {
                            _batteryStatus[slot].RemainingCapacity = value != 0xFFFF ? value / 1000f : float.MinValue;
                            _batteryStatus[slot].LastUpdated = DateTime.UtcNow;
                        }
                        break;
                    case 3: // Average time to empty
                        if (_cu4ComConnector.ReadBatteryBank(bank, (uint)ELEM_V2_ID_BATTERY_BANK.ELEM_V2_ID_INDEX_AVGTIMEEMPTY, ref value) == (int)CU4ComStatus.DATACOLLECT_OK)
                        {
                            _batteryStatus[slot].AverageTimeToEmpty = value != 0xFFFF ? value : float.MinValue;
                            _batteryStatus[slot].LastUpdated = DateTime.UtcNow;
                        }
                        break;
                    case 4: // Temperature
                        if (_cu4ComConnector.ReadBatteryBank(bank, (uint)ELEM_V2_ID_BATTERY_BANK.ELEM_V2_ID_INDEX_TEMPERATURE, ref value) == (int)CU4ComStatus.DATACOLLECT_OK)
                        {
                            _batteryStatus[slot].Temperature = value != 0xFFFF ? value : float.MinValue;
                            // Temperature also goes to the data file actor as statistics tagged
                            // "I", at most every five minutes. This case does not change
                            // LastUpdated.
                            if (_nextAntennaStatsUpdate < DateTime.UtcNow)
                            {
                                var antennaStats = new AntennaStats();
                                antennaStats.AntennaId = _antennaProp.antennaid;
                                antennaStats.Mode = "I";
                                antennaStats.Slot = (int)(slot);
                                antennaStats.Temperature = value;
                                _dataFileActor.Tell(new MsgAntennaStats(this, antennaStats));
                                _nextAntennaStatsUpdate = DateTime.UtcNow.AddMinutes(5);
                            }
                        }
                        break;
                    case 5: // Cycle Count
                        if (_cu4ComConnector.ReadBatteryBank(bank, (uint)ELEM_V2_ID_BATTERY_BANK.ELEM_V2_ID_INDEX_CYCLECOUNT, ref value) == (int)CU4ComStatus.DATACOLLECT_OK)
                        {
                            _batteryStatus[slot].CycleCount = value != 0xFFFF ? value : int.MinValue;
                            _batteryStatus[slot].LastUpdated = DateTime.UtcNow;
                        }
                        break;
                    case 6: // Serialnumber
                        if (_cu4ComConnector.ReadBatteryBank(bank, (uint)ELEM_V2_ID_BATTERY_BANK.ELEM_V2_ID_INDEX_SERIALNUMBER, ref value) == (int)CU4ComStatus.DATACOLLECT_OK)
                        {
                            _batteryStatus[slot].SerialNumber = value != 0xFFFF ? (short)value : int.MinValue;
                            _batteryStatus[slot].LastUpdated = DateTime.UtcNow;
                        }
                        break;
                    case 7: // Design Cpacity
                        if (_cu4ComConnector.ReadBatteryBank(bank, (uint)ELEM_V2_ID_BATTERY_BANK.ELEM_V2_ID_INDEX_DESIGN_CAPACITY, ref value) == (int)CU4ComStatus.DATACOLLECT_OK)
                        {
                            _batteryStatus[slot].DesignCapacity = value != 0xFFFF ? value / 1000f : float.MinValue;
                            _batteryStatus[slot].LastUpdated = DateTime.UtcNow;
                        }
                        break;
                    case 8: // Design voltage
                        if (_cu4ComConnector.ReadBatteryBank(bank, (uint)ELEM_V2_ID_BATTERY_BANK.ELEM_V2_ID_INDEX_DESIGN_VOLTAGE, ref value) == (int)CU4ComStatus.DATACOLLECT_OK)
                        {
                            _batteryStatus[slot].DesignVoltage = value != 0xFFFF ? value / 1000f : float.MinValue;
                            _batteryStatus[slot].LastUpdated = DateTime.UtcNow;
                        }
                        break;
                    default:
                        _batteryInfoIndex = 0;
                        break;
                }
                _batteryInfoIndex++;
            }
            catch (Exception e)
            {
                System.Log(SEVERITY.Warn, "ReadBatteryStatusAdditionalInfo: Exception " + e.Message, this);
            }
        }

        /// <summary>
        /// The idle housekeeping loop, throttled by the shared _lastGetBatteryCall. It reads
        /// battery state, sends the GPS mode again when flagged, tracks the PPS lock, checks the
        /// GNSS status and reschedules itself. Plain antennas give one voltage for slot 0, and
        /// smart-battery antennas are read bank by bank. Nothing is read while measuring, while
        /// disconnected, with an invalid model or during a firmware upgrade, but the message is
        /// still rescheduled.
        /// </summary>
        private int HandleGetBatteryVoltage(MsgGetBatteryVoltage msg)
        {
            if (DateTime.UtcNow < _lastGetBatteryCall.AddMilliseconds(Constants.BATTERYVOLTAGE_POLLINTERVAL_MILLISEC))
            {
                // A new copy is scheduled only when no MsgGetBatteryVoltage is already in the
                // actor's queue, so only one keeps circulating.
                if (!_queue.Any(m => m.GetType() == typeof(MsgGetBatteryVoltage)))
                {
                    System.Schedule(this, msg, Constants.BATTERYVOLTAGE_POLLINTERVAL_MILLISEC);
                }
                return Done;
            }
            _lastGetBatteryCall = DateTime.UtcNow;

            float batteryVoltage = 0;
            int result = 0;
            if (!_measuring)
            {
                if (_antennaStatus.Connected && IsAntennaValid())
                {
                    if (!Globals.IsUpgradingFirmware)
                    {
                        Globals.BatteryPollInProgress = true;
                        if (!AntennaModels.HasSmartBattery(_antennaProp.model, _antennaProp.type))
                        {
                            result = _cu4ComConnector.GetBatteryVoltage(ref batteryVoltage);
                            if (result != 0)
                            {
                                System.LogDebug(SEVERITY.Warn, msg, $"GetBatteryVoltage() returned {result}", this);
                            }

                            // A plain battery fills slot 0 and marks slot 1 as absent, and both
                            // are broadcast.
                            if (result == 0)
                            {
                                _batteryStatus[0].SlotAvailable = true;
                                _batteryStatus[0].BatteryInserted = true;
                                _batteryStatus[0].SmartBattery = false;
                                _batteryStatus[0].BatteryVoltage = batteryVoltage;
                                _batteryStatus[0].PercentLeft = CalculatePercentLeft(batteryVoltage);
                                _batteryStatus[0].LastUpdated = DateTime.UtcNow;

                                _previousVoltages[0] = batteryVoltage;
                                this.System.Tell(new MsgBatteryStatus(this, _batteryStatus[0]));

                                for (int i = 1; i < 2; i++)
                                {
                                    _batteryStatus[i].SlotAvailable = false;
                                    _batteryStatus[i].BatteryInserted = false;
                                    _batteryStatus[i].LastUpdated = DateTime.UtcNow;
                                    _previousVoltages[i] = -1;
                                    this.System.Tell(new MsgBatteryStatus(this, _batteryStatus[i]));
                                }

                                if (!_queue.Any(m => m.GetType() == typeof(MsgGetBatteryVoltage)))
                                {
                                    System.Schedule(this, msg, Constants.BATTERYVOLTAGE_POLLINTERVAL_MILLISEC);
                                }
                            }
                            else
                            {
                                // A failed read forgets both voltages and stores the request in
                                // _pendingMessages, at most one copy, for replay on the next
                                // MsgConnected. The reschedule at the end of the method still
                                // runs.
                                _previousVoltages[0] = -1;
                                _previousVoltages[1] = -1;
                                if (!_pendingMessages.Any(m => m.GetType() == typeof(MsgGetBatteryVoltage)))
                                {
                                    _pendingMessages.Enqueue(msg);
                                }
                            }
                        }
                        else
                        {
                            int value = 0;
                            // SmartBatteries
                            for (uint i = 0; i < 2; ++i)
                            {
                                uint bank = i + 1;
                                // Field 0 of each bank holds millivolts in its low 16 bits; for
                                // example, a raw 11250 gives 11.25 V. A newer-value warning or a
                                // value of 0 or below is shown as an empty slot. Any other result
                                // pings the link and stores the request.
                                result = _cu4ComConnector.ReadBatteryBank(bank, 0, ref value);
                                if (result == (int)CU4ComStatus.DATACOLLECT_OK || result == (int)CU4ComStatus.DATACOLLECT_WARN_STATUS_NEWER_VALUE)
                                {
                                    if (result == (int)CU4ComStatus.DATACOLLECT_OK && value > 0)
                                    {
                                        uint intValue = ((uint)value) & 0xFFFF;
                                        float volts = intValue / 1000f;

                                        _batteryStatus[i].SlotAvailable = true;
                                        _batteryStatus[i].BatteryInserted = true;
                                        _batteryStatus[i].SmartBattery = true;
                                        _batteryStatus[i].BatteryVoltage = volts;
                                        _batteryStatus[i].PercentLeft = CalculatePercentLeft(volts);
                                        _batteryStatus[i].LastUpdated = DateTime.UtcNow;
                                        this.System.Tell(new MsgBatteryStatus(this, _batteryStatus[i]));
                                        _previousVoltages[i] = volts;
                                        if (!_queue.Any(m => m.GetType() == typeof(MsgGetBatteryVoltage)))
                                        {
                                            System.Schedule(this, msg, Constants.BATTERYVOLTAGE_POLLINTERVAL_MILLISEC);
                                        }
                                        // Extra fields are read only for slots that hold a
                                        // battery, one field per call.
                                        ReadBatteryStatusAdditionalInfo(i, bank);
                                    }
                                    else
                                    {
                                        _batteryStatus[i].SlotAvailable = true;
                                        _batteryStatus[i].BatteryInserted = false;
                                        _batteryStatus[i].SmartBattery = true;
                                        _batteryStatus[i].LastUpdated = DateTime.UtcNow;
                                        this.System.Tell(new MsgBatteryStatus(this, _batteryStatus[i]));
                                        _previousVoltages[i] = -1;
                                        if (!_queue.Any(m => m.GetType() == typeof(MsgGetBatteryVoltage)))
                                        {
                                            System.Schedule(this, msg, Constants.BATTERYVOLTAGE_POLLINTERVAL_MILLISEC);
                                        }
                                    }
                                }
                                else
                                {
                                    _previousVoltages[i] = -1;
                                    HandleMsgPingConnection(new MsgPingConnection());
                                    if (!_pendingMessages.Any(m => m.GetType() == typeof(MsgGetBatteryVoltage)))
                                    {
                                        _pendingMessages.Enqueue(msg);
                                    }
                                }
                            }
                        }



                        // Update GPS Settings
                        if (Globals.PositionSettingUpdated)
                        {
                            // The GPS mode is sent again until the antenna accepts it or reports
                            // it as not supported. Any other failure leaves the flag set, so the
                            // next poll tries again.
                            UpdateAntennaGpsState(out result, out string message);
                            if (result == (int)CU4ComStatus.DATACOLLECT_OK)
                            {
                                System.Log(SEVERITY.Info, msg, message + " success", this);
                                Globals.PositionSettingUpdated = false;
                            }
                            else
                            {
                                if (result == (int)CU4ComStatus.DATACOLLECT_WARN_NOT_SUPPORTED)
                                {
                                    System.Log(SEVERITY.Warn, msg, message + " not supported in this antenna model and firmware", this);
                                    Globals.PositionSettingUpdated = false;
                                }
                                else
                                {
                                    System.Log(SEVERITY.Warn, msg, message + " failed", this);
                                }

                            }
                        }

                        // The PPS lock is tracked only for models with PPS trace support, and only
                        // with antenna or external GNSS. HandleAdditionalData uses external-GNSS
                        // PPS times only while this lock value is 1.
                        if (AntennaModels.HasPpsTraceSupport(_antennaProp.model, _antennaProp.type))
                        {
                            if (Globals.PositioningSetting == PositioningSettingType.AntennaGnss || Globals.PositioningSetting == PositioningSettingType.ExernalGnss)
                            {
                                uint lockStatus = 0;
                                result = _cu4ComConnector.GetPPSLocked(ref lockStatus);
                                if (result == (int)CU4ComStatus.DATACOLLECT_OK)
                                {
                                    if (Globals.InternalGnssLockStatus != lockStatus)
                                    {
                                        string message = $"Internal GPS lock status change to {(lockStatus == 1 ? "LOCK" : "NO LOCK")}";
                                        System.Log(SEVERITY.Info, msg, message, this);
                                        Globals.InternalGnssLockStatus = lockStatus;
                                    }
                                }
                                else
                                {
                                    // A result equal to the sum of these two codes is not logged
                                    // as a failure.
                                    if (result != (int)CU4ComStatus.NOVATEL_COMMANDRETURNEDRESPONSE + (int)CU4ComStatus.DATACOLLECT_OK)
                                    {
                                        System.Log(SEVERITY.Warn, msg, $"Reading Internal GNSS lock status failed, result={result}", this);
                                    }
                                }
                            }
                        }

                    }
                    else
                    {
                        if (!_queue.Any(m => m.GetType() == typeof(MsgGetBatteryVoltage)))
                        {
                            System.Schedule(this, msg, Constants.BATTERYVOLTAGE_POLLINTERVAL_MILLISEC);
                        }
                        return Done;
                    }

                    CheckGnssStatus();

                }
               
                Globals.BatteryPollInProgress = false;
            }

            if (!_queue.Any(m => m.GetType() == typeof(MsgGetBatteryVoltage)))
            {
                System.Schedule(this, msg, Constants.BATTERYVOLTAGE_POLLINTERVAL_MILLISEC);
            }

            return Done;
        }

        /// <summary>
        /// Maps the positioning setting to an EnableGPS mode. Antenna GNSS gets 1. External GNSS
        /// gets 2 when the PPS preference or the model calls for it, and 1 otherwise. Every other
        /// setting gets 0. The message text is used only for the caller's log.
        /// </summary>
        private void UpdateAntennaGpsState(out int result, out string message)
        {
            switch (Globals.PositioningSetting)
            {
                case PositioningSettingType.AntennaGnss:
                    result = _cu4ComConnector.EnableGPS(1);
                    message = "Internal GPS NMEA output enable";
                    break;
                case PositioningSettingType.ExernalGnss:
                    bool usePPSMode = Globals.PPSMode;
                    if (AntennaModels.EnablePpsMode(_antennaProp.model, _antennaProp.type, _antennaProp.mcu))
                    {
                        usePPSMode = true;
                    }
                    if (usePPSMode)
                    {
                        result = _cu4ComConnector.EnableGPS(2);
                        message = "Internal GPS PPS output enable";
                    }
                    else
                    {
                        result = _cu4ComConnector.EnableGPS(1);
                        message = "Internal GPS output disable";
                    }
                    break;
                default:
                    result = _cu4ComConnector.EnableGPS(0);
                    message = "Internal GPS output disable";
                    break;


            }
        }
        /// <summary>
        /// False until a settings read has put a non-zero model into _antennaProp.
        /// </summary>
        private bool IsAntennaValid()
        {
            return _antennaProp.model != 0;
        }

        /// <summary>
        /// Replies to the original sender. While _trafficDataInterval is positive it schedules the
        /// same message again, so the sender keeps receiving updates until MsgStopTrafficData sets
        /// the interval to -1.
        /// </summary>
        private int HandleMsgGetTrafficData(MsgGetTrafficData msg)
        {
            _cu4ComConnector.GetTraficData(ref _traficData);
            msg.Sender.Tell(new MsgTraficData(this, _traficData));

            if (_trafficDataInterval > 0)
                System.Schedule(this, msg, _trafficDataInterval);

            return Final;
        }

        private int HandleMsgStopTrafficData(MsgStopTrafficData msg)
        {
            _trafficDataInterval = -1;

            return Final;
        }

        /// <summary>
        /// The reply target is the sender of the start message, carried in the new request.
        /// </summary>
        private int HandleMsgStartTrafficData(MsgStartTrafficData msg)
        {
            _trafficDataInterval = (int)msg.Millis;
            this.Tell(new MsgGetTrafficData(msg.Sender));

            return Final;
        }

        /// <summary>
        /// Traces go to the data file actor only while measuring. HandleNewTrace also calls this
        /// directly for every trace it keeps.
        /// </summary>
        private int HandleMsgTracesReceived(MsgTracesReceived msg)
        {
            if (_measuring)
            {
                _dataFileActor.Tell(msg);
            }
            return Final;
        }

        private int HandleMsgMeasuringStopped(MsgMeasuringStopped msg)
        {
            _measuring = false;
            Globals.Measuring = false;
            return Done;
        }

        /// <summary>
        /// Empties the connector after a stop. It keeps polling and reading trace, additional and
        /// error data into the shared buffers until Poll returns -1 or DATACOLLECT_OK. Only errors
        /// are logged; everything else read here is dropped.
        /// </summary>
        private void FlushTraces()
        {
            int returnValue = _cu4ComConnector.Poll();
            while (returnValue != -1 && returnValue != (int)Cu4ComLib.CU4ComStatus.DATACOLLECT_OK)
            {
                if ((returnValue & Defines.POLL_TRACEDATA) != 0)
                {
                    Cu4ComLib.ReadTraceData(ref _traceDataRecord, _traceData);
                }
                if ((returnValue & Defines.POLL_ADDITIONALDATA) != 0)
                {
                    Cu4ComLib.ReadAdditionalData(ref _addDataRecord, _addData);
                }
                if ((returnValue & Defines.POLL_ERROR) != 0)
                {
                    Cu4ComLib.ReadErrorMsg(ref _collectErrorMsg);
                    System.Log(SEVERITY.Error, $"Error while emptying message queues after measurement, {_collectErrorMsg.value1}:{_collectErrorMsg.value2}", this);
                }
                returnValue = _cu4ComConnector.Poll();
            }
        }

        /// <summary>
        /// Stops the antenna before a sync. When disconnected it makes up to six connect-and-stop
        /// tries, waiting i * 100 ms only after a failed Connect. Only a successful stop marks the
        /// store sync-ready and copies the current position, and later position records are
        /// compared against that copy.
        /// </summary>
        private int HandleMsgSyncStopMeasuring(MsgSyncStopMeasuring msg)
        {
            int response = (int)CU4ComStatus.DATACOLLECT_OK;
            bool bStopResOK = false;
            if (!_antennaStatus.Connected)
            {
                System.Log(SEVERITY.Info, msg, "Not connected, try connect before StopMeasurement()", this);

                for (int i = 1; i <= 6; i++)
                {
                    response = _cu4ComConnector.Connect();
                    if (response == 0)
                    {
                        response = _cu4ComConnector.StopMeasurement();
                        System.Log(SEVERITY.Info, msg, $"StopMeasurement() returned {response}, try #{i}", this);
                        if (response == 0)
                        {
                            FlushTraces();
                            bStopResOK = true;
                            System.Log(SEVERITY.Info, msg, "StopMeasurement() success in HandleMsgSyncMeasuring()", this);
                            break;
                        }
                        else
                        {
                            System.Log(SEVERITY.Warn, msg, "StopMeasurement() failed in HandleMsgSyncMeasuring(), try connect() again", this);
                        }
                    }
                    else
                    {
                        Task.Delay(i * 100).Wait();
                    }
                }
            }
            else
            {
                response = _cu4ComConnector.StopMeasurement();
                System.Log(SEVERITY.Info, msg, $"StopMeasurement() returned {response}", this);
                if (response == 0)
                {
                    FlushTraces();
                    bStopResOK = true;
                    System.Log(SEVERITY.Info, msg, "StopMeasurement() success in HandleMsgSyncMeasuring()", this);
                }
                else
                {
                    System.Log(SEVERITY.Warn, msg, "StopMeasurement() failed in HandleMsgSyncMeasuring(), try connect()", this);
                    response = _cu4ComConnector.Connect();
                    if (response == 0)
                    {
                        System.Log(SEVERITY.Info, msg, "Connect() success in HandleMsgSyncMeasuring()", this);
                    }
                    else
                    {
                        System.Log(SEVERITY.Warn, msg, "Connect() failed in HandleMsgSyncMeasuring()", this);
                    }
                }
            }
            if (bStopResOK)
            {
                _dataStore.IsSyncReady = true;
                _syncPositionData = PositionData.CopyPosition(_positionData);
            }
            return Done;
        }

        /// <summary>
        /// Stops the antenna with up to five tries, drains leftover data, writes a closing position
        /// record for the last trace, adds the end points of a 3D profile line and announces
        /// MsgMeasuringStopped. If the stop fails, the link is marked lost and the block below
        /// announces the stop anyway. On every path _dataStore.IsMeasuring ends up false, which
        /// ends the poll loop.
        /// </summary>
        private int HandleMsgStopMeasuring(MsgStopMeasuring msg)
        {
            if (!_dataStore.IsMeasuring)
            {
                System.Log(SEVERITY.Info, msg, "HandleMsgStopMeasuring: StopMeasurement() ignored since IsMeasuring=false", this);
                System.Tell(new MsgMeasuringStopped(this));
                return Done;
            }

            if (_antennaStatus.Connected)
            {
                int response = (int)CU4ComStatus.DATACOLLECT_OK;

                for (int i = 0; i < 5; i++)
                {
                    response = _cu4ComConnector.StopMeasurement();

                    if (response == 0)
                    {
                        break;
                    }
                    else
                    {
                        System.LogDebug(SEVERITY.Warn, msg, $"StopMeasurement() returned {response}", this);
                        Task.Delay(i * 100).Wait();
                    }
                }
                if (response == 0)
                {
                    FlushTraces();

                    // A closing record is written only when traces arrived after the last recorded
                    // one. With an external device it is a trace time stamp, skipped once
                    // sync-ready. Otherwise it uses the sync copy if there is one, or the current
                    // position, with a time stamp one second later.
                    if (_lastTraceNrInCorFile < _lastTraceNr)
                    {
                        _lastTraceNrInCorFile = _lastTraceNr;

                        if ((_dataStore.GetProjectType() != ProjectType.Project3D) && (Globals.UsePositioning))
                        {
                            if (Globals.ExternalPositioningDeviceConnected)
                            {
                                if (!_dataStore.IsSyncReady)
                                {
                                    DateTime dt = DateTime.UtcNow;
                                    _dataFileActor.Tell(new MsgTraceTimeData(this, _lastTraceNrInCorFile, dt));
                                }
                            }
                            else
                            {
                                if (_syncPositionData == null)
                                {
                                    System.Log(SEVERITY.Info, msg, $"HandleMsgStopMeasuring: MsgCorData _lastTraceNrInCorFile={_lastTraceNrInCorFile} _syncInProgress={_syncInProgress} Timestamp={_positionData.Timestamp}", this);
                                    _projectService.AddTraceTimeData(_lastTraceNrInCorFile, _positionData.Timestamp.AddSeconds(1), false);
                                    _dataFileActor.Tell(new MsgCorData(this, _lastTraceNrInCorFile, _positionData.Timestamp.AddSeconds(1), _positionData.Latitude, _positionData.Longitude, _positionData.Altitude, _positionData.Fix, _syncInProgress));
                                }
                                else
                                {
                                    System.Log(SEVERITY.Info, msg, $"HandleMsgStopMeasuring: MsgCorData _lastTraceNrInCorFile={_lastTraceNrInCorFile} _syncInProgress={_syncInProgress} Timestamp={_positionData.Timestamp} SyncTimestamp={_syncPositionData.Timestamp}", this);
                                    _projectService.AddTraceTimeData(_lastTraceNrInCorFile, _positionData.Timestamp.AddSeconds(1), false);
                                    _dataFileActor.Tell(new MsgCorData(this, _lastTraceNrInCorFile, _syncPositionData.Timestamp.AddSeconds(1), _syncPositionData.Latitude, _syncPositionData.Longitude, _syncPositionData.Altitude, _syncPositionData.Fix, _syncInProgress));
                                }
                            }
                        }
                    }
                    // 3D projects get a straight profile from trace 1 to the last trace.
                    // Horizontal profiles run along longitude at latitude = offset, and other
                    // profiles along latitude at longitude = offset. Example: horizontal, offset 2
                    // and distance 10 give (lat 2, lon 0) to (lat 2, lon 10), with time stamps one
                    // second apart.
                    if (_dataStore.GetProjectType() == ProjectType.Project3D)
                    {
                        double lon1, lat1, lon2, lat2;
                        double offset = _dataStore.GetOffset();
                        double distance = msg.Distance;
                        if (_dataStore.GetProfileDirection() == ProfileDirection.Horizontal)
                        {
                            lat1 = offset;
                            lat2 = offset;
                            lon1 = 0;
                            lon2 = distance;
                        }
                        else
                        {
                            lat1 = 0;
                            lat2 = distance;
                            lon1 = offset;
                            lon2 = offset;
                        }
                        _dataFileActor.Tell(new MsgCorData(this, 1, DateTime.UtcNow.AddSeconds(-1), lat1, lon1, 0, 3, _syncInProgress, true));
                        _dataFileActor.Tell(new MsgCorData(this, _lastTraceNrInCorFile, DateTime.UtcNow, lat2, lon2, 0.0, 3, _syncInProgress, true));
                    }
                    // We don't get any ACK back when we stop a measurement
                    // so just assume it worked and tell GUI actor that measurement is stopped
                    System.Tell(new MsgMeasuringStopped(this));
                    System.Log(SEVERITY.Info, "Measuring stopped (antenna connected)", this);
                    _dataStore.IsMeasuring = false;
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
                else
                {
                    System.LogDebug(SEVERITY.Info, null, "HandleMsgStopMeasuring: Set connected=false", this);
                    _antennaStatus.Connected = false;
                    System.Log(SEVERITY.Error, $"StopMeasurement() failed, returned {response}", this);
                    System.Tell(new MsgDisconnected(this));
                }
            }

            if (!_antennaStatus.Connected)
            {
                // We don't get any ACK back when we stop a measurement(that's why next call is before StopMeasurement(..))
                // so just assume it worked and tell GUI actor that measurement is stopped
                System.Tell(new MsgMeasuringStopped(this));
                _cu4ComConnector.StopMeasurement();
                System.Log(SEVERITY.Info, "Measuring stopped (antenna not connected)", this);
                _dataStore.IsMeasuring = false;
            }

            return Done;
        }

        private int HandleMsgMeasuringStarted(MsgMeasuringStarted m)
        {
            _measuring = true;
            Globals.Measuring = true;
            return Done;
        }

        /// <summary>
        /// Starts only when connected and not already measuring; when disconnected, one copy of the
        /// request is stored. It makes up to five StartMeasurement tries. Each failure is followed
        /// by a stop and a wait of i * STARTMEASUREMENT_DELAYFAILINTERVAL_MILLISEC, and a result of
        /// 1 also calls ActivateAntenna. On success all per-measurement state is reset and polling
        /// starts. On final failure the request is stored again and a stop is reported.
        /// </summary>
        private int HandleMsgStartMeasuring(MsgStartMeasuring msg)
        {
            if (_antennaStatus.Connected)
            {
                if (!_dataStore.IsMeasuring)
                {
                    // Clear background removal queue
                    _backgroundRemovalQueue.Clear();
                    // Both background filters start over, so the new measurement builds its
                    // background from its own traces.
                    _rampedBackgroundRemoval = null;
                    _measuring = true;
                    int result = -1;
                    int response = (int)CU4ComStatus.DATACOLLECT_OK;

                    int iMax = 5;
                    for (int i = 0; i < iMax; i++)
                    {
                        result = _cu4ComConnector.StartMeasurement();

                        if (result == 0)
                        {
                            _rampedBackgroundRemoval = null;
                            _traceTimeStart = new DateTime(0);
                            _measuringJustStarted = true;
                            _syncInProgress = false;
                            // The store must be reset and IsMeasuring set before the first MsgPoll
                            // is handled, because HandleMsgPoll polls only while IsMeasuring is
                            // true.
                            _dataStore.ClearAndReset(msg.ProfileDirection, msg.Offset);
                            _dataStore.IsMeasuring = true;
                            _dataStore.IsSyncReady = false;
                            _lastReceived = DateTime.UtcNow;
                            // Counters start at 0, so the record logic treats the first trace as
                            // the start of a new recording.
                            _lastTraceNrInCorFile = _lastTraceNr = 0;
                            _previousWheelPosition = 0;
                            _lastTimeStamp = new DateTime(0);
                            _positionData.Timestamp = new DateTime(0);
                            // Start polling
                            Tell(new MsgPoll(this));
                            break;
                        }
                        else
                        {
                            if (result == 1)
                            {
                                response = _cu4ComConnector.ActivateAntenna();
                                if (response != 0)
                                {
                                    System.Log(SEVERITY.Error, "Start detected antenna activation. Activation failed", this);
                                }
                            }
                            System.Log(SEVERITY.Warn, $"Measuring start failed : error code {result}, try{i + 1} of {iMax}", this);

                            response = _cu4ComConnector.StopMeasurement();
                            System.Log(SEVERITY.Warn, $"Measuring stop returned {response}, try{i + 1} of {iMax}", this);
                            Task.Delay(i * Constants.STARTMEASUREMENT_DELAYFAILINTERVAL_MILLISEC).Wait();
                        }
                    }

                    if (result != 0)
                    {
                        _measuring = false;
                        _dataStore.IsMeasuring = false;
                        // We don't get any ACK back when we stop a measurement (that's why next call is before StopMeasurement(..))
                        // so just assume it worked and tell GUI actor that measurement is stopped
                        System.Tell(new MsgMeasuringStopped(this));
                        System.Log(SEVERITY.Info, "Measuring stopped (StartMeasurement failed)", this);
                        if (!_pendingMessages.Any(x => x.GetType() == typeof(MsgStartMeasuring)))
                        {
                            _pendingMessages.Enqueue(msg);
                        }
                        System.Log(SEVERITY.Warn, $"Measuring start failed : error code {result}. Let the normal battery voltage poll check if connection lost...", this);
                    }
                    else
                    {
                        _syncPositionData = null;
                        System.Log(SEVERITY.Info, "Measuring started", this);
                        System.Tell(new MsgMeasuringStarted(this));
                        _measuring = true;

                    }
                }
            }
            else
            {
                if (!_pendingMessages.Any(x => x.GetType() == typeof(MsgStartMeasuring)))
                {
                    _pendingMessages.Enqueue(msg);
                }
            }

            return Done;
        }

        /// <summary>
        /// When connected and idle it reads the settings into _antennaProp, with five tries and a
        /// growing wait, stopping early on a busy warning. It then broadcasts them and returns
        /// Final. While measuring it broadcasts the stored settings without reading. A failed read
        /// stores the request for replay, but the status stays connected, so the stored settings
        /// are still broadcast.
        /// </summary>
        private int HandleMsgGetAntennaSettings(MsgGetAntennaSettings msg)
        {
            int result = (int)CU4ComStatus.DATACOLLECT_OK;

            if (_antennaStatus.Connected)
            {
                if (!_measuring)
                {
                    for (int i = 0; i < 5; i++)
                    {
                        result = _cu4ComConnector.ReadSettings(ref _antennaProp);
                        if (result == 0)
                        {
                            break;
                        }
                        else if (result == ((int)CU4ComStatus.DATACOLLECT_WARN_STATUS_BUSY))
                        {
                            System.Log(SEVERITY.Info, "Ignore ReadSetting since measurement in progress", this);
                            break;
                        }

                        Task.Delay(i * 100).Wait();
                    }

                    if (result != 0 && result != ((int)CU4ComStatus.DATACOLLECT_WARN_STATUS_BUSY))
                    {
                        // HandleMsgDisconnect only logs this message; the status itself is left as
                        // it is.
                        Tell(new MsgDisconnect(this));
                        if (!_pendingMessages.Any(x => x.GetType() == typeof(MsgGetAntennaSettings)))
                        {
                            _pendingMessages.Enqueue(msg);
                        }
                        System.Log(SEVERITY.Warn, "ReadSettings failed, setting anntenna as disconnected", this);
                    }
                }
                if (_antennaStatus.Connected)
                {
                    var antennaSettings = new MsgAntennaSettings(this, _antennaProp);
                    System.Tell(antennaSettings);
                    return Final;
                }
            }


            if (!_antennaStatus.Connected)
            {
                System.Log(SEVERITY.Info, "Cannot get antenna settings while disconnected, message saved", this);
                if (!_pendingMessages.Any(x => x.GetType() == typeof(MsgGetAntennaSettings)))
                {
                    _pendingMessages.Enqueue(msg);
                }
            }

            return Done;
        }

        private int OnMsgSetRepairMode(MsgSetRepairMode msg)
        {
            _dataFileActor.Tell(msg);

            return Final;
        }

        /// <summary>
        /// Timer callback on a thread-pool thread. With antenna GNSS and a connected, idle antenna
        /// it reads GPS data from the antenna. In every other case, including antenna GNSS while
        /// measuring or disconnected, it reads external NMEA strings, which return at once when no
        /// external device is connected.
        /// </summary>
        private void PollGps(Object source, System.Timers.ElapsedEventArgs e)
        {
            bool antennaGnss = Globals.PositioningSetting == PositioningSettingType.AntennaGnss;
            // Applied again on every tick, so a changed positioning setting takes effect without
            // restarting the timer.
            _gpsPollTimer.Interval = antennaGnss ? 49 : 200;
            if (antennaGnss && _antennaStatus.Connected && !_measuring)
            {
                // A tick that finds a message in hand is skipped, so the connector and the
                // additional-data buffers are never used from two threads at once.
                if (!Monitor.TryEnter(_receiveLock))
                    return;
                try
                {
                    GetInternalGps();
                }
                finally
                {
                    Monitor.Exit(_receiveLock);
                }
            }
            else
            {
                GetExternalNmeas();
            }
        }

        /// <summary>
        /// Asks for GPS data, then runs one idle poll, whose additional data, antenna GGA included,
        /// HandleAdditionalData decodes. Exceptions are logged at debug level and swallowed, so the
        /// timer keeps running.
        /// </summary>
        private void GetInternalGps()
        {
            try
            {
                _cu4ComConnector.GetGPSData();
                PollIdle();
            }
            catch (Exception e)
            {
                System.LogDebug(SEVERITY.Info, null, "GetGPSData exception: " + e.ToString(), this);
            }
        }

        /// <summary>
        /// Checks the Bluetooth link and decodes new NMEA strings into positions. While measuring
        /// it sends the time-stamped GGA lines to the data file actor as one text block. Each line
        /// is the time stamp's ticks, a tab, the string without NUL characters or trailing line
        /// ends, and a carriage return.
        /// </summary>
        private void GetExternalNmeas()
        {
            try
            {
                if (!Globals.ExternalPositioningDeviceConnected)
                {
                    return;
                }

                CheckBluetoothConnection();

                // Get data from Bluetooth
                List<TimeGgaData> nmeaList = _blueToothService.GetNmeaStrings();
                if (!nmeaList.Any())
                    return;

                CreateGgaList(nmeaList, out List<TimeGgaData> ggaList, out string ggaStrings);

                if (_measuring)
                {
                    foreach (var tData in ggaList)
                    {
                        string nmeaString = tData.GgaMessage;
                        char[] charsToTrim = { '\n', '\r' };
                        string outString = nmeaString.Replace("\0", string.Empty);
                        outString = outString.TrimEnd(charsToTrim);

                        ggaStrings += $"{tData.TimeStamp.Ticks}\t{outString}\r";
                    }

                    _dataFileActor.Tell(new MsgTimeGgaData(this, ggaStrings));
                }

                _lastCheckedGnssPosition = DateTime.UtcNow;
            }
            catch (Exception e)
            {
                System.Log(SEVERITY.Warn, "GetExternalNmeas() exception: " + e.Message, this);
            }
        }

        /// <summary>
        /// Decodes each string into _positionData, as pseudo-GGA for a total station and as GGA
        /// otherwise, skips strings that fail, and passes each result to the position service.
        /// Fixed positions are kept in _ggaQueue while idle. While measuring they go into ggaList,
        /// and the first one drains the idle queue ahead of itself. The ggaStrings output stays
        /// empty here.
        /// </summary>
        private void CreateGgaList(List<TimeGgaData> nmeaList, out List<TimeGgaData> ggaList, out string ggaStrings)
        {
            ggaList = new List<TimeGgaData>();
            ggaStrings = "";

            foreach (TimeGgaData tData in nmeaList)
            {
                var nmeaString = tData.GgaMessage;
                var outErr = "";

                if (Globals.PositioningSetting == PositioningSettingType.TotalStation)
                {
                    if (!Helpers.DecodePseudoGGA(nmeaString, ref _positionData, ref outErr))
                    {
                        continue;
                    }
                    _positionData.PositionSetting = PositioningSettingType.TotalStation;
                    _positionService.UpdatePosition(_positionData, PositioningSettingType.TotalStation);
                }
                else
                {
                    if (!Helpers.DecodeGGA(nmeaString, ref _positionData, ref outErr, false))
                    {
                        continue;
                    }
                    _positionData.PositionSetting = PositioningSettingType.ExernalGnss;
                    _positionService.UpdatePosition(_positionData, PositioningSettingType.ExernalGnss);
                }
                // The staleness clock used by CheckGnssStatus is refreshed for every decoded
                // string, fixed or not.
                Globals.LastGnssTimeStamp = DateTime.UtcNow;
                // Add position data, including quality indicator(RTK or not)

                if (_positionData.Fix >= 1 /*GPS NMEA-FIX-Level*/)
                {
                    if (!_measuring)
                    {
                        _ggaQueue.Enqueue(new GggaListItem()
                        {
                            timestamp = tData.TimeStamp,
                            ggaString = nmeaString,
                            positionData = PositionData.CopyPosition(_positionData)
                        });
                        // While idle, the queue keeps only the newest 50 fixed positions
                        // (IDLE_GGA_QUEUE_LENGTH is the cap). The oldest entry is dropped
                        // first.
                        if (_ggaQueue.Count > IDLE_GGA_QUEUE_LENGTH)
                        {
                            _ggaQueue.Dequeue();
                        }
                    }

                    if (_measuring)
                    {
                        // Add queued GGA data, padded with generated earlier timestamps
                        HandleNonZeroQueue(ggaList);

                        ggaList.Add(new TimeGgaData(tData.TimeStamp, nmeaString));
                        _projectService.AddPositionData(_positionData, false);
                    }
                }
            }
        }
        /// <summary>
        /// Empties the idle queue into ggaList in order, and adds each stored position to the
        /// project with the flag set to true.
        /// </summary>
        private void HandleNonZeroQueue(List<TimeGgaData> ggaList)
        {
            if (_ggaQueue.Count > 0)
            {
                // IDLE_GGA_QUEUE_LENGTH (50) is used here as a count. Only the
                // first dequeued item gets padding, because the inner loop leaves padding at -1.
                // Example: with 10 queued items, 40 copies of the first GGA string are generated,
                // spaced 200 ms apart and reaching back 8 s before its timestamp. The 9 remaining
                // items follow unpadded.
                int padding = IDLE_GGA_QUEUE_LENGTH - _ggaQueue.Count;

                while (_ggaQueue.Count > 0)
                {
                    var idleGgaItem = _ggaQueue.Dequeue();
                    if (padding > 0)
                    {
                        long refTicks = idleGgaItem.timestamp.Ticks;
                        while (padding-- > 0)
                        {
                            refTicks -= 2000000;    // Generate timestamps with 200 millisecond separation
                            DateTime generatedTimeStamp = new DateTime(refTicks);
                            ggaList.Add(new TimeGgaData(generatedTimeStamp, idleGgaItem.ggaString));
                        }
                    }
                    // Add the real GGA string
                    ggaList.Add(new TimeGgaData(idleGgaItem.timestamp, idleGgaItem.ggaString));
                    _projectService.AddPositionData(idleGgaItem.positionData, true);
                }
            }
        }

        /// <summary>
        /// Reacts to changes in the Bluetooth link. A loss while idle, with a device name known,
        /// tries one reconnect per call; on failure the remembered state stays connected, so the
        /// next tick tries again. A loss while measuring only marks the fix NotConnected. A new
        /// connection sets the fix to NoData until a GGA string arrives.
        /// </summary>
        private void CheckBluetoothConnection()
        {
            if (!_blueToothService.IsConnected())
            {
                if (_blueToothConnected)
                {
                    if (!Globals.Measuring)
                    {
                        _blueToothConnected = false;
                        if (!string.IsNullOrEmpty(_blueToothService.GetDeviceName()))
                        {
                            System.Log(SEVERITY.Warn, "GetExternalNmeas: Bluetooth connection lost in idle mode, reconnect", this);
                            if (_blueToothService.Reconnect())
                            {
                                System.Log(SEVERITY.Info, "GetExternalNmeas: Bluetooth reconnect success", this);
                            }
                            else
                            {
                                System.Log(SEVERITY.Info, "GetExternalNmeas: Bluetooth reconnect failed, retry", this);
                                _blueToothConnected = true;
                                _positionData.Fix = (int)NmeaFixLevelType.NotConnected;
                            }
                            return;
                        }
                    }
                    else
                    {
                        if (_positionData.Fix != (int)NmeaFixLevelType.NotConnected)
                        {
                            System.Log(SEVERITY.Warn, "GetExternalNmeas: Bluetooth not connected during measurement, indicate lost device", this);
                            _positionData.Fix = (int)NmeaFixLevelType.NotConnected;
                        }
                    }
                }
            }
            else
            {
                if (!_blueToothConnected)
                {
                    System.Log(SEVERITY.Info, "GetExternalNmeas: Bluetooth connected", this);
                    _blueToothConnected = true;
                    _positionData.Fix = (int)NmeaFixLevelType.NoData;
                }
            }
        }

        /// <summary>
        /// Buffers and replays messages around startup and reconnects. MsgSystemStarted sets the
        /// flag and handles a MsgConnect at once through a nested OnReceived call; before that,
        /// every message is stored. Each MsgConnected re-tells everything stored, in order, to this
        /// actor, where each message is handled again and may be stored again.
        /// </summary>
        private void HandlePendingMessages(Message m)
        {
            if (m.GetType() == typeof(MsgSystemStarted))
            {
                _systemStarted = true;
                // Handled inline, so the first connect attempt runs before the start message
                // reaches its own case in OnReceived.
                OnReceived(new MsgConnect(this));
            }

            if (!_systemStarted)
            {
                _pendingMessages.Enqueue(m);
                return;
            }

            if (m.GetType() == typeof(MsgConnected))
            {
                while (_pendingMessages.Count > 0)
                {
                    Message msg = _pendingMessages.Dequeue();
                    this.Tell(msg);
                }
            }
        }

        /// <summary>
        /// One poll outside measuring. An empty result is retried once after 100 ms, and only
        /// additional data is read and handled; trace and error bits are not read here.
        /// </summary>
        private void PollIdle()
        {
            int retValue = _cu4ComConnector.Poll();
            if (retValue == (int)CU4ComStatus.DATACOLLECT_ERROR_DATA_EMPTY)
            {
                Task.Delay(100).Wait();
                retValue = _cu4ComConnector.Poll();
                if (retValue == (int)CU4ComStatus.DATACOLLECT_ERROR_DATA_EMPTY)
                {
                    System.Log(SEVERITY.Info, "Poll() returned DATACOLLECT_ERROR_DATA_EMPTY", this);
                    return;
                }
            }

            if ((retValue & Defines.POLL_ADDITIONALDATA) != 0)
            {
                int result = Cu4ComLib.ReadAdditionalData(ref _addDataRecord, _addData);
                if (result == (int)CU4ComStatus.DATACOLLECT_OK)
                {
                    HandleAdditionalData();
                }
                else
                {
                    System.Log(SEVERITY.Warn, $"ReadAdditionalData() ReadAdditionalData failed, result={result}", this);
                }
            }
        }

        /// <summary>
        /// Subtracts a running average of the last traces, weighted by a ramp, from the samples
        /// inside the window. On the first call the queue is filled with the first trace, and the
        /// ramp rises linearly from 0 at ramp position 0 to 1 at position 1. Example: start 100 and
        /// end 200 give a factor of 0.5 at sample 150. Each term is integer-divided by the queue
        /// length, and trace 1 is left unchanged.
        /// </summary>
        private void ApplyBackgroundRemoval(int backgroundRemovalFilterLength, int[] backgroundRemovalRampPositions, ref Trace newTrace)
        {
            int count = newTrace.Samples.Length;
            Trace oldTrace;
            if (_backgroundRemovalQueue.Count == 0)
            {
                _backgroundRemovalFilterLength = backgroundRemovalFilterLength;
                _backgroundRemovalRampPositions = backgroundRemovalRampPositions;
                _backgroundRemovalSampleStart = -1;
                _backgroundRemovalSampleEnd = -1;
                _backgroundRampFactors = null;

                _backgroundRemovalQueue.Clear();
                for (int i = 0; i < _backgroundRemovalFilterLength; ++i)
                {
                    _backgroundRemovalQueue.Enqueue(newTrace);
                }

                _backgroundRampFactors = new float[_traceDataRecord.nSamples];
                _backgroundRemovalSampleStart = _backgroundRemovalRampPositions[0];
                _backgroundRemovalSampleEnd = _backgroundRemovalRampPositions[1];

                if (_backgroundRemovalRampPositions[2] != -1)
                {
                    System.Log(SEVERITY.Warn, $"Not implemented support for downramp yet");
                }

                for (int sample = 0; sample < _traceDataRecord.nSamples; ++sample)
                {
                    _backgroundRampFactors[sample] = 0.0f;
                    if (sample >= _backgroundRemovalSampleStart && sample <= _backgroundRemovalSampleEnd)
                    {
                        _backgroundRampFactors[sample] = (float)(sample - _backgroundRemovalSampleStart) / (float)(_backgroundRemovalSampleEnd - _backgroundRemovalSampleStart);
                    }
                }
                _backgroundRemovalSampleAverage = new long[count];
            }

            oldTrace = _backgroundRemovalQueue.Dequeue();
            _backgroundRemovalQueue.Enqueue(newTrace);

            for (int sample = 0; sample < count; ++sample)
            {
                if (sample >= _backgroundRemovalSampleStart && sample <= _backgroundRemovalSampleEnd)
                {
                    _backgroundRemovalSampleAverage[sample] += (newTrace.Samples[sample] / _backgroundRemovalQueue.Count);
                    _backgroundRemovalSampleAverage[sample] -= (oldTrace.Samples[sample] / _backgroundRemovalQueue.Count);
                    if (newTrace.TraceNumber != 1)
                    {
                        long value = (long)(_backgroundRemovalSampleAverage[sample] * _backgroundRampFactors[sample]);

                        long sampleValue = newTrace.Samples[sample] - value;
                        // The result is clamped to the int range before it is stored back.
                        newTrace.Samples[sample] = (int)(sampleValue > Int32.MaxValue ? Int32.MaxValue : sampleValue < Int32.MinValue ? Int32.MinValue : sampleValue);
                    }
                }
            }
        }

        /// <summary>
        /// Wraps the trace just read, applies the background filter for the matching antenna model,
        /// stores the trace, broadcasts it and forwards it to the data file actor, then decides
        /// whether it gets a position record. A record needs a trace number above the last recorded
        /// one, or a sync process, plus either a known position or an external device. Without an
        /// external device it also needs a new position time stamp.
        /// </summary>
        private void HandleNewTrace(MsgPoll msg, bool writeCorFile)
        {
            var trace = new Trace(_traceDataRecord.traceNr, _traceData, _traceDataRecord.nSamples);

            // Background removal is on outside developer mode. In developer mode it runs only when
            // progressive removal is enabled, which is also the only case in which ElCore450 is
            // filtered.
            bool applyBgRemoval =
                !Globals.DevelopersMode || Globals.ProgressiveBackgroundRemoval;

            if (applyBgRemoval && AntennaModels.IsAntennaModel(_antennaStatus.AntennaType, (uint)AntennaModels.AntennaModelType.GD, (uint)AntennaModels.GdType.GD600))
            {
                // GD600 passes a length of 200 and GD80 and ElCore450 pass 50, each with its own
                // ramp constant.
                ApplyRampedBgRemoval(ref trace, 200, Constants.GD600_RAMPFILTER);
            }

            if (applyBgRemoval && AntennaModels.IsAntennaModel(_antennaStatus.AntennaType, (uint)AntennaModels.AntennaModelType.GD, (uint)AntennaModels.GdType.GD80))
            {
                ApplyRampedBgRemoval(ref trace, 50, Constants.GD80_RAMPFILTER);
            }

            if (Globals.DevelopersMode && Globals.ProgressiveBackgroundRemoval && AntennaModels.IsAntennaModel(_antennaStatus.AntennaType, (uint)AntennaModels.AntennaModelType.EasyLocatorCore, (uint)AntennaModels.ElCoreType.ElCore450))
            {
                ApplyRampedBgRemoval(ref trace, 50, Constants.ELCORE450_RAMPFILTER);
            }

            // Unless the trigger type is 2, the first trace after start is accepted only if its
            // number is below 10. Otherwise it is dropped entirely and the flag stays set, so the
            // next trace is screened the same way.
            if (_measuringJustStarted && _antennaProp.trigType != 2 /* WHEEL */)
            {
                if (_traceDataRecord.traceNr < 10)
                {
                    _measuringJustStarted = false;

                    System.Log(SEVERITY.Info, (msg), $"Trace {_traceDataRecord.traceNr}", this);
                    _dataStore.AddOrUpdateItem(trace, false);
                    System.Tell(new MsgTraceReceived(this, _traceDataRecord, _traceData));
                    HandleMsgTracesReceived(new MsgTracesReceived(this, new List<TraceReceived> { new TraceReceived(_traceDataRecord, _traceData.ToArray()) }));

                    if (_lastTraceNrInCorFile < _traceDataRecord.traceNr || Globals.SyncProcess)
                    {
                        if ((_positionData.Timestamp > new DateTime(0)) || Globals.ExternalPositioningDeviceConnected)
                        {
                            // If recording begins at a trace other than 1, trace 1 gets a record
                            // one second before the current position time, so the recording covers
                            // its start. With an external device only the trace start time is
                            // noted.
                            if ((_lastTraceNrInCorFile == 0) && (_traceDataRecord.traceNr != 1) && writeCorFile)
                            {
                                if (Globals.ExternalPositioningDeviceConnected)
                                {
                                    // _traceTimeStart anchors the antenna millisecond offsets that
                                    // HandleAdditionalData turns into trace times.
                                    if (_traceTimeStart == new DateTime(0))
                                    {
                                        _traceTimeStart = DateTime.UtcNow;
                                    }
                                }
                                else
                                {
                                    _projectService.AddTraceTimeData(1, _positionData.Timestamp.AddSeconds(-1), false);
                                    _dataFileActor.Tell(new MsgCorData(this, 1, _positionData.Timestamp.AddSeconds(-1), _positionData.Latitude, _positionData.Longitude, _positionData.Altitude, _positionData.Fix, _syncInProgress));
                                }
                            }

                            // Example: traces 5, 6 and 7 arriving under one position time stamp
                            // give a record only for 5. Once the time stamp moves on, the next
                            // trace gets one.
                            if (_positionData.Timestamp != _lastTimeStamp || Globals.ExternalPositioningDeviceConnected)
                            {
                                _lastTraceNrInCorFile = _traceDataRecord.traceNr;
                                _lastTimeStamp = _positionData.Timestamp;
                                if (writeCorFile)
                                {
                                    if (Globals.ExternalPositioningDeviceConnected)
                                    {
                                        if (_traceTimeStart == new DateTime(0))
                                        {
                                            _traceTimeStart = DateTime.UtcNow;
                                        }
                                    }
                                    else
                                    {
                                        _projectService.AddTraceTimeData(_lastTraceNrInCorFile, _positionData.Timestamp, false);
                                        _dataFileActor.Tell(new MsgCorData(this, _lastTraceNrInCorFile, _positionData.Timestamp, _positionData.Latitude, _positionData.Longitude, _positionData.Altitude, _positionData.Fix, _syncInProgress));
                                    }
                                }
                            }
                        }
                    }

                    // Update now incomplete measurement - if lastTraceNr < lastReceivedTraceNr
                    // This keeps the highest trace number seen, so a late or repeated trace cannot
                    // move it back.
                    _lastTraceNr = _lastTraceNr < _traceDataRecord.traceNr ? _traceDataRecord.traceNr : _lastTraceNr;
                }
                else
                {
                    System.Log(SEVERITY.Info, $"First ReadTraceData() has a suspiciously high trace number ({_traceDataRecord.traceNr}). Ignoring.", this);
                }
            }
            else
            {
                // Regular path for every trace after the first accepted one: it is stored,
                // announced and forwarded.
                _dataStore.AddOrUpdateItem(trace, false);
                System.Tell(new MsgTraceReceived(this, _traceDataRecord, _traceData));
                HandleMsgTracesReceived(new MsgTracesReceived(this, new List<TraceReceived> { new TraceReceived(_traceDataRecord, _traceData.ToArray()) }));

                if (_lastTraceNrInCorFile < _traceDataRecord.traceNr || Globals.SyncProcess)
                {
                    if ((_positionData.Timestamp > new DateTime(0)) || Globals.ExternalPositioningDeviceConnected)
                    {
                        if ((_lastTraceNrInCorFile == 0) && (_traceDataRecord.traceNr != 1) && (writeCorFile))
                        {
                            // This is a faked trace
                            System.Log(SEVERITY.Info, "Faking first trace.", this);
                            if (Globals.ExternalPositioningDeviceConnected)
                            {
                                if (_traceTimeStart == new DateTime(0))
                                {
                                    _traceTimeStart = DateTime.UtcNow;
                                }
                            }
                            else
                            {
                                _projectService.AddTraceTimeData(1, _positionData.Timestamp.AddSeconds(-1), false);
                                _dataFileActor.Tell(new MsgCorData(this, 1, _positionData.Timestamp.AddSeconds(-1), _positionData.Latitude, _positionData.Longitude, _positionData.Altitude, _positionData.Fix, _syncInProgress));
                            }
                        }

                        // Only check once a second (this is somewhat inaccurate since enumberated file format only has second resolution)
                        if (_positionData.Timestamp != _lastTimeStamp || Globals.ExternalPositioningDeviceConnected)
                        {
                            _lastTraceNrInCorFile = _traceDataRecord.traceNr;
                            _lastTimeStamp = _positionData.Timestamp;

                            if (writeCorFile)
                            {
                                if (Globals.ExternalPositioningDeviceConnected)
                                {
                                    if (_traceTimeStart == new DateTime(0))
                                    {
                                        _traceTimeStart = DateTime.UtcNow;
                                    }
                                }
                                else
                                {
                                    // Once a sync copy exists, only positions that are not newer
                                    // than that copy are recorded.
                                    if (_syncPositionData == null)
                                    {
                                        _projectService.AddTraceTimeData(_lastTraceNrInCorFile, _positionData.Timestamp, false);
                                        _dataFileActor.Tell(new MsgCorData(this, _lastTraceNrInCorFile, _positionData.Timestamp, _positionData.Latitude, _positionData.Longitude, _positionData.Altitude, _positionData.Fix, _syncInProgress));

                                    }
                                    else if (_syncPositionData.Timestamp >= _positionData.Timestamp)
                                    {
                                        _projectService.AddTraceTimeData(_lastTraceNrInCorFile, _positionData.Timestamp, false);
                                        _dataFileActor.Tell(new MsgCorData(this, _lastTraceNrInCorFile, _positionData.Timestamp, _positionData.Latitude, _positionData.Longitude, _positionData.Altitude, _positionData.Fix, _syncInProgress));
                                    }
                                }
                            }
                        }
                    }
                }

                // Update now incomplete measurement - if lastTraceNr < lastReceivedTraceNr
                _lastTraceNr = _lastTraceNr < _traceDataRecord.traceNr ? _traceDataRecord.traceNr : _lastTraceNr;
            }
        }

        /// <summary>
        /// Creates the filter from the first trace it sees, using that trace's samples and the
        /// current sample count. Because start sets it to null, a different length or ramp takes
        /// effect only from the next measurement.
        /// </summary>
        private void ApplyRampedBgRemoval(ref Trace newTrace, int length, int[] ramp)
        {
            if (_rampedBackgroundRemoval == null)
            {
                _rampedBackgroundRemoval = new RampedBackgroundRemoval();
                _rampedBackgroundRemoval.InitBackgroundRemoval(length, ramp, _traceDataRecord.nSamples, newTrace.Samples);
            }
            _rampedBackgroundRemoval.Filter(ref newTrace);
        }

        /// <summary>
        /// One poll during measuring. It pings and checks the GNSS status on their own intervals,
        /// then reads whatever the returned bit mask announces: trace data, additional data and
        /// errors, in that order. Each handled bit is cleared from a copy, so leftover bits can be
        /// logged. The raw result goes back to HandleMsgPoll, which treats values above 0 as data.
        /// </summary>
        private int Poll(MsgPoll msg)
        {
            if (_timeForPing < DateTime.UtcNow)
            {
                _cu4ComConnector.Ping(false);
                _timeForPing = DateTime.UtcNow.AddMilliseconds(Constants.PING_COMMAND_MS_INTERVAL_DURING_MEASUREMENT);
            }

            if (_timeForGnssStatus < DateTime.UtcNow)
            {
                CheckGnssStatus();
                _timeForGnssStatus = DateTime.UtcNow.AddMilliseconds(Constants.GNSS_STATUS_CHECK_MS_INTERVAL_DURING_MEASUREMENT);
            }

            int result = _cu4ComConnector.Poll();

            if (result == (int)CU4ComStatus.DATACOLLECT_ERROR_DATA_EMPTY)
            {
                System.Log(SEVERITY.Info, "Poll() returned DATACOLLECT_ERROR_DATA_EMPTY", this);
            }
            else
            {
                int handled = result;

                if ((result & Defines.POLL_TRACEDATA) != 0)
                {
                    handled &= ~Defines.POLL_TRACEDATA;

                    int readResult = Cu4ComLib.ReadTraceData(ref _traceDataRecord, _traceData);
                    if (readResult == (int)CU4ComStatus.DATACOLLECT_OK)
                    {
                        // Position records are written only with positioning enabled. They are
                        // never written for 3D projects without positioning, and during sync they
                        // are written only when the antenna itself supplies GNSS.
                        bool writeCorFile = Globals.UsePositioning;
                        if ((_dataStore.GetProjectType() == ProjectType.Project3D) && Globals.PositioningSetting == PositioningSettingType.None)
                        {
                            writeCorFile = false;
                        }
                        if (_syncInProgress && Globals.PositioningSetting != PositioningSettingType.AntennaGnss)
                        {
                            writeCorFile = false;
                        }
                        HandleNewTrace(msg, writeCorFile);
                    }
                    else
                    {
                        System.Log(SEVERITY.Warn, $"Poll() ReadTraceData failed, result={readResult}", this);
                    }
                }
                if ((result & Defines.POLL_ADDITIONALDATA) != 0)
                {
                    handled &= ~Defines.POLL_ADDITIONALDATA;
                    int additionalResult = Cu4ComLib.ReadAdditionalData(ref _addDataRecord, _addData);

                    if (additionalResult == (int)CU4ComStatus.DATACOLLECT_OK)
                    {
                        HandleAdditionalData();
                    }
                    else
                    {
                        System.Log(SEVERITY.Warn, $"ReadAdditionalData() ReadAdditionalData failed, result={additionalResult}", this);
                    }
                }

                if ((result & Defines.POLL_ERROR) != 0)
                {
                    handled &= ~Defines.POLL_ERROR;
                    // Uses a fresh error record instead of the shared _collectErrorMsg field.
                    var collectErrorMsg = new Cu4ComLib.CollectErrorMsg();
                    Cu4ComLib.ReadErrorMsg(ref collectErrorMsg);

                    System.Log(SEVERITY.Error, "DATACOLLECT_POLL_ERROR : " + JsonConvert.SerializeObject(collectErrorMsg), this);

                }

                if (handled != 0)
                {
                    System.Log(SEVERITY.Info, $"Poll() received unexpected BITMASK {result}", this);
                }
            }
            return result;
        }

        /// <summary>
        /// Builds a time from GPS week and seconds: the epoch, plus week * 7 days, plus seconds,
        /// plus sub-second ticks times 0.0000032 s, minus leap seconds. Example: week 2, 100 s, 0
        /// ticks and 18 leap seconds give 14 days and 82 s after the epoch; 1,000,000 ticks would
        /// add 3.2 s.
        /// </summary>
        private DateTime GetFromGps(uint weeknumber, uint seconds, uint secTicks, uint leapSeconds)
        {
            var gpsEpoch = new DateTime(1980, 01, 06, 0, 0, 0);
            DateTime weeks = gpsEpoch.AddDays(weeknumber * 7);
            DateTime secs = weeks.AddSeconds(seconds);
            double calculatedSecsTicks = ((double)secTicks) * 0.0000032;//calc ticks in seconds
            DateTime timestamp = secs.AddSeconds(calculatedSecsTicks);
            timestamp = timestamp.AddSeconds(-1 * leapSeconds);
            return timestamp;
        }

        /// <summary>
        /// Decodes the last additional-data record by its element id: wheel distance, trace tick
        /// times, PPS times, analog battery voltage, antenna GGA text and smart-battery bank
        /// values. After the switch it marks any inserted battery that has been silent for over 6 s
        /// as removed. In the battery cases, a bank outside 1..2 throws on the array index, which
        /// is logged, and the method returns before that check.
        /// </summary>
        private void HandleAdditionalData()
        {
            switch (_addDataRecord.elemId)
            {
                case (int)Cu4ComLib.V2AdditionalDataId.ELEM_V2_ID_INDEX_DISTANCE_METER:
                    uint distance = _addData[0];
                    if (distance != _previousWheelPosition)
                    {
                        _previousWheelPosition = distance;
                        System.Tell(new MsgWheelPosition(this, distance));
                    }
                    break;
                // With an external device, a trace's time is _traceTimeStart plus the milliseconds
                // the antenna counter has advanced since trace 1. Example: a counter of 5000 at
                // trace 1 and 5250 at trace 6 puts trace 6 250 ms after _traceTimeStart. Times are
                // recorded only until the store is sync-ready.
                case (int)Cu4ComLib.V2AdditionalDataId.ELEM_V2_ID_INDEX_TICS_1MS:

                    uint traceNo = _addData[0];
                    uint antennaTimeOffset = _addData[1];
                    if (Globals.ExternalPositioningDeviceConnected)
                    {
                        DateTime itemTimeStamp = new DateTime(0);
                        if (traceNo > 0)
                        {
                            if (traceNo == 1)
                            {
                                _cuTimeOffset = antennaTimeOffset;
                            }

                            uint timeOffsetDiff = antennaTimeOffset - _cuTimeOffset;

                            itemTimeStamp = _traceTimeStart.AddMilliseconds(timeOffsetDiff);                            
                            if (_antennaTraceTimeOffset == Int64.MaxValue)
                            {
                                _antennaTraceTimeOffset -= DateTime.UtcNow.Ticks;
                            }
                            if (!_dataStore.IsSyncReady)
                            {
                                _projectService.AddTraceTimeData(traceNo, itemTimeStamp);
                                _dataFileActor.Tell(new MsgTraceTimeData(this, traceNo, itemTimeStamp));
                            }
                        }
                    }
                    break;
                // PPS times are used only with external GNSS, only while the lock status from the
                // battery poll is 1, and only until the store is sync-ready.
                case (int)Cu4ComLib.V2AdditionalDataId.ELEM_V2_ID_INDEX_PPS_TIME:
                    {
                        uint ppsTraceNo = _addData[0];
                        uint gpsSeconds = _addData[1];
                        uint gpsWeek = _addData[2];
                        uint gpsSecTicks = _addData[3];
                        uint gpsLeapSeconds = _addData[4];
                        if (Globals.PositioningSetting == PositioningSettingType.ExernalGnss)
                        {
                            if (Globals.InternalGnssLockStatus == 1)
                            {
                                if (ppsTraceNo > 0)
                                {
                                    DateTime ppsTimeStamp = GetFromGps(gpsWeek, gpsSeconds, gpsSecTicks, gpsLeapSeconds);
                                    if (!_dataStore.IsSyncReady)
                                    {
                                        _projectService.AddTraceTimeData(ppsTraceNo, ppsTimeStamp, true);
                                        _dataFileActor.Tell(new MsgTracePpsTimeData(this, ppsTraceNo, ppsTimeStamp));
                                    }
                                }
                            }
                            else if (ppsTraceNo == 1)
                            {
                                System.Log(SEVERITY.Info, "Skipping Tell MsgTracePpsTimeData since InternalGnssLockStatus != 1, i.e. no tts file will be written", this);
                            }
                        }
                    }
                    break;
                case (int)Cu4ComLib.V2AdditionalDataId.ELEM_V2_ID_INDEX_LONGPOS:
                    {
                        // ElCore450 models skip this element entirely.
                        if (_antennaProp.model == (uint)AntennaModels.AntennaModelType.EasyLocatorCore /* ELCORE450 */)
                        {
                            break;
                        }
                        // The raw value is scaled to volts, with (vref * 100) >> 4 evaluated in
                        // that order because * binds tighter than >>. The result is reported on a
                        // change of 0.1 V or more, or every 2 s, and slot 1 is reported as
                        // unavailable alongside it.
                        uint vref = _addData[0];
                        float batteryVoltage = 0.00080566405f * (float)(vref * 100 >> 4); // Convert to volt
                        batteryVoltage = 4.8297877f * batteryVoltage;

                        if (Math.Abs(batteryVoltage - _previousVoltages[0]) >= 0.1 || _nextBatteryStatusUpdate[0] < DateTime.UtcNow)
                        {
                            this._batteryStatus[0].SlotAvailable = true;
                            this._batteryStatus[0].SmartBattery = false;
                            this._batteryStatus[0].BatteryInserted = true;
                            this._batteryStatus[0].BatteryVoltage = batteryVoltage;
                            this._batteryStatus[0].PercentLeft = CalculatePercentLeft(batteryVoltage);
                            this._batteryStatus[0].LastUpdated = DateTime.UtcNow;
                            System.Tell(new MsgBatteryStatus(this, _batteryStatus[0]));
                            this._batteryStatus[1].SlotAvailable = false;
                            System.Tell(new MsgBatteryStatus(this, _batteryStatus[1]));
                            _previousVoltages[0] = batteryVoltage;
                            _nextBatteryStatusUpdate[0] = DateTime.UtcNow.AddMilliseconds(2000);
                        }
                    }
                    break;
                // The whole buffer is read as UTF-8 text and cut at the first CRLF, so only the
                // first line is decoded.
                case (int)Cu4ComLib.V2AdditionalDataId.ELEM_V2_ID_INDEX_ANTGNDATA:
                    var bArray = new byte[_addData.Length * 4];
                    Buffer.BlockCopy(_addData, 0, bArray, 0, bArray.Length);
                    string dataStr = global::System.Text.Encoding.UTF8.GetString(bArray, 0, bArray.Length);
                    dataStr = dataStr.Substring(0, dataStr.IndexOf("\r\n"));

                    string outErrStr = "";
                    var tempPosData = new PositionData() { PositionSetting = PositioningSettingType.AntennaGnss };
                    // Successful decodes go to the position service. _positionData, the staleness
                    // clock and the GNSS status follow them only when antenna GNSS is the chosen
                    // source.
                    bool success = Helpers.DecodeGGA(dataStr, ref tempPosData, ref outErrStr, false);
                    if (!success)
                    {
                        System.Log(SEVERITY.Warn, "Failed decoding Antenna GGA message " + dataStr + " for received additionaldata. Details: " + outErrStr, this);
                    }
                    else
                    {
                        _positionService.UpdatePosition(tempPosData, PositioningSettingType.AntennaGnss);
                        TriggerInternalGpsIfNeeded(dataStr);
                    }

                    if (Globals.PositioningSetting == PositioningSettingType.AntennaGnss)
                    {
                        if (success == true)
                        {
                            _positionData = PositionData.CopyPosition(tempPosData);

                            if (_measuring)
                            {
                                _projectService.AddPositionData(_positionData, false);
                            }

                            Globals.LastGnssTimeStamp = DateTime.UtcNow;
                        }
                        CheckGnssStatus();
                    }
                    break;
                case (int)Cu4ComLib.V2AdditionalDataId.ELEM_V2_ID_INDEX_PERR:
                    break;

                // Word 0 carries the bank, and subtracting 1 gives the slot; word 1 holds
                // millivolts in its low 16 bits. The status is updated on every record but
                // broadcast only on a change of 0.1 V or more, or every 2 s.
                case (int)ELEM_V2_ID_INDEX.ELEM_V2_ID_BATTERY_BANK:
                    {
                        int newSlot = (int)_addData[0] - 1;
                        float batteryVoltage = (float)(_addData[1] & 0xFFFF) / 1000.0f;
                        try
                        {
                            this._batteryStatus[newSlot].SlotAvailable = true;
                            this._batteryStatus[newSlot].BatteryInserted = true;
                            this._batteryStatus[newSlot].SmartBattery = true;
                            this._batteryStatus[newSlot].BatteryVoltage = batteryVoltage;
                            this._batteryStatus[newSlot].PercentLeft = CalculatePercentLeft(batteryVoltage);
                            this._batteryStatus[newSlot].LastUpdated = DateTime.UtcNow;
                            if (Math.Abs(batteryVoltage - _previousVoltages[newSlot]) >= 0.1 || _nextBatteryStatusUpdate[newSlot] < DateTime.UtcNow)
                            {
                                System.Tell(new MsgBatteryStatus(this, _batteryStatus[newSlot]));
                                _previousVoltages[newSlot] = batteryVoltage;
                                _nextBatteryStatusUpdate[newSlot] = DateTime.UtcNow.AddMilliseconds(2000);
                            }
                        }
                        catch (Exception e)
                        {
                            System.Log(SEVERITY.Warn, $"Decode exception for ELEMV2_ID_BATTERY_BANK, slot:{newSlot}, exception: {e.ToString()}", this);
                            return;
                        }

                    }
                    break;
                // The low 16 bits are read as a signed short and divided by 1000. The same slot
                // mapping and the same exception handling apply as for the voltage.
                case (int)ELEM_V2_ID_INDEX.ELEM_V2_ID_BATTERY_BANK_CAPACITY:
                    {
                        int newSlot = (int)_addData[0] - 1;
                        short batteryCapacity = (short)(_addData[1] & 0xFFFF);
                        try
                        {
                            this._batteryStatus[newSlot].RemainingCapacity = batteryCapacity / 1000.0f;
                            this._batteryStatus[newSlot].LastUpdated = DateTime.UtcNow;
                        }
                        catch (Exception e)
                        {
                            System.Log(SEVERITY.Warn, $"Decode exception for ELEMV2_ID_BATTERY_BANK_CAPACITY, invalid slot:{newSlot}, exception: {e.ToString()}", this);
                            return;
                        }
                    }
                    break;

                case (int)ELEM_V2_ID_INDEX.ELEM_V2_ID_BATTERY_BANK_AVG_REM:
                    {
                        int newSlot = (int)_addData[0] - 1;
                        short avgTimeRemaining = (short)(_addData[1] & 0xFFFF);
                        try
                        {
                            this._batteryStatus[newSlot].AverageTimeToEmpty = avgTimeRemaining;
                            this._batteryStatus[newSlot].LastUpdated = DateTime.UtcNow;
                        }
                        catch (Exception e)
                        {
                            System.Log(SEVERITY.Warn, $"Decode exception for ELEMV2_ID_BATTERY_BANK_AVG_REM, invalid slot:{newSlot}, exception: {e.ToString()}", this);
                            return;
                        }
                    }
                    break;

                // Temperature statistics are tagged "M" here and "I" in the idle read. The two
                // paths share one five-minute limit.
                case (int)ELEM_V2_ID_INDEX.ELEM_V2_ID_BATTERY_BANK_TEMP:
                    {
                        int newSlot = (int)_addData[0] - 1;
                        short batteryTemperature = (short)(_addData[1] & 0xFFFF);
                        try
                        {
                            this._batteryStatus[newSlot].Temperature = batteryTemperature;
                            this._batteryStatus[newSlot].LastUpdated = DateTime.UtcNow;
                            if (_nextAntennaStatsUpdate < DateTime.UtcNow)
                            {
                                var antennaStats = new AntennaStats();
                                antennaStats.AntennaId = _antennaProp.antennaid;
                                antennaStats.Mode = "M";
                                antennaStats.Slot = newSlot;
                                antennaStats.Temperature = batteryTemperature;
                                _dataFileActor.Tell(new MsgAntennaStats(this, antennaStats));
                                _nextAntennaStatsUpdate = DateTime.UtcNow.AddMinutes(5);
                            }
                        }
                        catch (Exception e)
                        {
                            System.Log(SEVERITY.Warn, $"Decode exception for ELEMV2_ID_BATTERY_BANK_TEMP, invalid slot:{newSlot}, exception: {e.ToString()}", this);
                            return;
                        }
                    }
                    break;
            }
            // A battery silent for more than 6 s is reported as removed, and its next-update time
            // is set to 0 so that its next reading is broadcast at once. Statistics carrying only
            // the antenna id and the slot go to the data file actor.
            for (int i = 0; i < 2; ++i)
            {
                if ((_batteryStatus[i].SlotAvailable) && (_batteryStatus[i].BatteryInserted))
                {
                    if (_batteryStatus[i].LastUpdated.AddMilliseconds(6000) < DateTime.UtcNow)
                    {
                        var antennaStats = new AntennaStats();
                        antennaStats.AntennaId = _antennaProp.antennaid;
                        antennaStats.Slot = i;
                        _batteryStatus[i].BatteryInserted = false;
                        System.Tell(new MsgBatteryStatus(this, _batteryStatus[i]));
                        _dataFileActor.Tell(new MsgAntennaStats(this, antennaStats));
                        _nextBatteryStatusUpdate[i] = new DateTime(0);
                    }
                }
            }
        }

        /// <summary>
        /// Treats a GGA string as fixed when its second comma-separated field is longer than 4
        /// characters. A string that is not fixed starts the 20 s resend timer if it is not
        /// running, and a fixed one stops it. A string without a comma is ignored.
        /// </summary>
        private void TriggerInternalGpsIfNeeded(string nmeaString)
        {
            if (nmeaString.IndexOf(',') < 0)
                return;

            bool isFixed = nmeaString.Split(',')[1].Length > 4;

            // Invalid Fix
            if (!isFixed && !_validInternalNmeaStrTimer.Enabled)
            {
                InitInternalGpsCheck();
            }

            if (isFixed && _validInternalNmeaStrTimer.Enabled)
            {
                _validInternalNmeaStrTimer.Stop();
            }
        }

        /// <summary>
        /// Passed straight to the library's static setter, with no connection check or retry.
        /// </summary>
        private void OnMsgSetDelayAdjustValue(MsgSetDelayAdjustValue msg)
        {
            Cu4ComLib.SetDelayAdjustValue(msg.Value);
        }

        /// <summary>
        /// Decides whether the antenna can be reached, and fills _ipAddressList with candidate
        /// addresses as it does so. With the preference set, that single address is the only
        /// candidate and no scan runs. Otherwise the OS major version, parsed again while it is
        /// still 0, picks the scan method.
        /// </summary>
        private bool IsHotspotActive()
        {
            // The ANTENNA_IP_ADDRESS preference, when set, is the antenna's address (e.g. the
            // stand-in on this machine) in place of the hotspot addresses looked up below.
            string antennaIp = Preferences.Get("ANTENNA_IP_ADDRESS", "");
            if (antennaIp != "")
            {
                lock (_ipAddressListLock)
                {
                    _ipAddressList.Clear();
                    _ipAddressList.Add(antennaIp);
                }
                return true;
            }

            if (Globals.AndroidVersion == 0)
            {
                // Unknown version
                try
                {
                    String androidVersion = Xamarin.Essentials.DeviceInfo.Version.ToString();
                    androidVersion = androidVersion.Substring(0, androidVersion.IndexOf('.'));
                    Globals.AndroidVersion = Convert.ToInt32(androidVersion);
                }
                catch { }
            }

            if (Globals.AndroidVersion <= 10)
            {
                return IsHotspotActiveAndroid10orLower();
            }
            return IsHotspotActiveAndroid11OrHigher();
        }

        /// <summary>
        /// Looks for a local address that matches the default hotspot address in its first 10
        /// characters, or in its whole length if shorter. The list is seeded with that default when
        /// empty. Only exceptions cause retries, up to MAX_HOTSPOTCHECK_RETRIES; a scan without a
        /// match returns false at once.
        /// </summary>
        private bool IsHotspotActiveAndroid10orLower()
        {
            int loop = 0;
            while (true)
            {
                try
                {
                    if (_ipAddressList.Count == 0)
                    {
                        lock (_ipAddressListLock)
                        {
                            _ipAddressList.Add("192.168.43.1");
                        }
                    }
                    var ips = Dns.GetHostAddresses(Dns.GetHostName());
                    var ipAddress = string.Empty;
                    if (ips != null && ips.Length > 0)
                    {
                        foreach (var ip in ips)
                        {
                            if (ip != null)
                            {
                                ipAddress = ip.ToString();
                                if (!string.IsNullOrEmpty(ipAddress))
                                {
                                    var mask = Math.Min(ipAddress.Length, 10);
                                    if (ipAddress.Substring(0, mask) == "192.168.43.1".Substring(0, mask))
                                    {
                                        return true; //found
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                    loop ++;
                    if (loop < Constants.MAX_HOTSPOTCHECK_RETRIES)
                    {
                        continue;
                    }
                }
                break;
            }
            return false; //not found
        }

        /// <summary>
        /// Collects local addresses that pass the loopback, Wi-Fi and prefix filters. It rebuilds
        /// _ipAddressList only when this set differs, fetching the Wi-Fi address again first so
        /// that it is excluded again. It returns true when any candidate remains. An empty host
        /// list returns false at once, and exceptions retry up to MAX_HOTSPOTCHECK_RETRIES.
        /// </summary>
        private bool IsHotspotActiveAndroid11OrHigher()
        {
            int loop = 0;
            while (loop < Constants.MAX_HOTSPOTCHECK_RETRIES)
            {
                try
                {
                    var ipsTmp = new List<string>();
                    var ips = Dns.GetHostAddresses(Dns.GetHostName());
                    if (ips != null && ips.Length == 0)
                    {
                        return false;
                    }
                    foreach (var ip in ips)
                    {
                        if (ip != null)
                        {
                            string ipStr = ip.ToString();
                            if (!string.IsNullOrEmpty(ipStr) && !ipStr.StartsWith("127.0.0.1") &&
                                _wifiIp != ipStr && ipStr.StartsWith("192.168."))
                            {
                                ipsTmp.Add(ipStr); //found
                            }
                        }
                    }
                    // Sorted copies are compared, so a result that differs only in order does not
                    // rebuild the list.
                    if (!ipsTmp.OrderBy(s => s).SequenceEqual(_ipAddressList.OrderBy(s => s)))
                    {
                        _wifiIp = _blueToothService.GetWifiIp();
                        lock (_ipAddressListLock)
                        {
                            _ipAddressList.Clear();
                            foreach (var ipStr in ipsTmp)
                            {
                                if (_wifiIp != ipStr && ipStr.StartsWith("192.168."))
                                {
                                    _ipAddressList.Add(ipStr);
                                }
                            }
                        }
                    }
                    if (_ipAddressList.Count > 0)
                    {
                        return true; //found    
                    }
                    return false;
                }
                catch
                {
                    loop++;
                    continue;
                }
            }
            return false; //not found   
        }
    }
}
