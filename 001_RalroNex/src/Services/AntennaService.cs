/*
 * Connects the app to an actor system that drives the antenna: requests go out as actor messages,
 * and replies come back as calls to registered handlers. Every AntennaService object forwards to
 * one shared AntennaServiceInstance, which is built the first time any AntennaService is
 * constructed, under a lock. That inner object starts a background task that creates one boundary
 * receiver actor per kind of reply; each actor calls the handlers registered through the matching
 * On... method. Command methods wait on a ManualResetEventSlim until that setup is done, then send
 * a request that names the receiver meant to get the answer. The _isMeasuring and _isShutdown
 * flags link the measuring start and stop replies to the MsgStopRalroNex shutdown handshake.
 */
using static RalroNex.Services.Cu4ComLib;
using RalroNex.Interfaces;
using RalroNex.Messages;
using RalroNex.Models;
using RalroNex.Models.Enums;
using RalroNex.Services.Actors;
using RalroNex.Services.Messages;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace RalroNex.Services
{
    /// <summary>
    /// Holds no state of its own. Because every object forwards to the static instance, handlers
    /// registered through one AntennaService also fire for code that holds a different
    /// AntennaService, and all objects report the same connection state.
    /// </summary>
    public class AntennaService : IAntennaService
    {
        /// <summary>
        /// The single shared implementation. It is null only until the first constructor runs, and
        /// every forwarding method below depends on a constructor having run before it.
        /// </summary>
        private static AntennaServiceInstance _instance = null;
        /// <summary>
        /// Guards the null check and the assignment together. Without it, two threads constructing
        /// at the same time could each build an instance, which would subscribe to MsgStopRalroNex
        /// twice and create two sets of receiver actors.
        /// </summary>
        private static Object _instanceLock = new Object();

        public AntennaService()
        {
            lock (_instanceLock)
            {
                // Once set, _instance is never cleared, so the actor wiring and the MsgStopRalroNex
                // subscription are made once per process.
                if (_instance == null)
                {
                    // This goes through the parameterless constructor, so IProjectService and
                    // ICu4ComConnector are fetched from DependencyService. Both must be registered
                    // there before the first AntennaService is created.
                    _instance = new AntennaServiceInstance();
                }
            }
        }

        public void Connect()
        {
            // Blocks until the background setup has finished. The result of connecting does not
            // come back from this call; it arrives later through the handlers added with
            // OnConnected.
            _instance.Connect();
        }

        public void GetAntennaSettings()
        {
            _instance.GetAntennaSettings();
        }

        public void GetBatteryVoltage()
        {
            _instance.GetBatteryVoltage();
        }

        public bool IsConnected()
        {
            // Gives the last state set by a MsgConnected or MsgDisconnected reply. It is false
            // until the first MsgConnected arrives.
            return _instance.IsConnected();
        }

        public void OnAntennaSettings(Action<AntennaProp> action)
        {
            // Every On... method adds a handler to a list and never replaces one, so handlers pile
            // up for each kind of event. The inner class has no way to remove them.
            _instance.OnAntennaSettings(action);
        }

        public void OnBatteryVoltage(Action<float> action)
        {
            _instance.OnBatteryVoltage(action);
        }

        public void OnBatteryStatus(Action<BatteryStatus> action)
        {
            _instance.OnBatteryStatus(action);
        }

        public void OnConnected(Action<string> action)
        {
            _instance.OnConnected(action);
        }

        public void OnDisconnected(Action action)
        {
            _instance.OnDisconnected(action);
        }

        public void OnFault(Action<string> action)
        {
            _instance.OnFault(action);
        }

        public void OnMeasuringStarted(Action onMeasuringStarted)
        {
            _instance.OnMeasuringStarted(onMeasuringStarted);
        }
        public void OnMeasuringStopped(Action onMeasuringStopped)
        {
            _instance.OnMeasuringStopped(onMeasuringStopped);
        }

        public void OnSetClippedSamples(Action<int> action)
        {
            _instance.OnSetClippedSamples(action);
        }

        public void OnSetFileSamples(Action<int> action)
        {
            _instance.OnSetFileSamples(action);
        }

        public void OnSetZeroLevel(Action<int> action)
        {
            _instance.OnSetZeroLevel(action);
        }

        public void OnSetTestPattern(Action<bool> action)
        {
            _instance.OnSetTestPattern(action);
        }

		public void OnDoTrigKey(Action action)
		{
            _instance.OnDoTrigKey(action);
		}

		public void OnSetTrigTypeKey(Action action)
        {
            // The three trig-type handler lists are all fed from one MsgTrigType reply. Which list
            // runs depends on the TrigType value carried in that reply.
            _instance.OnSetTrigTypeKey(action);
        }

        public void OnSetTrigTypeTime(Action action)
        {
            _instance.OnSetTrigTypeTime(action);
        }

        public void OnSetTrigTypeWheel(Action action)
        {
            _instance.OnSetTrigTypeWheel(action);
        }


        public void OnTraceReceived(Action<TraceDataRecord> traceHandler)
        {
            _instance.OnTraceReceived(traceHandler);
        }

        public void OnTraficData(Action<TraficData> onTraficData)
        {
            _instance.OnTraficData(onTraficData);
        }

        public void OnGnssStatus(Action<Int32> action)
        {
            _instance.OnGnssStatus(action);
        }

        public void OnHotspotStatus(Action<Boolean> action)
        {
            _instance.OnHotspotStatus(action);
        }

		public void OnSystemStarted(Action action)
        {
            _instance.OnSystemStarted(action);
		}

		public void SetFileSamples(int fileSamples)
        {
            _instance.SetFileSamples(fileSamples);
        }

        public void SetZeroLevel(int zeroLevel)
        {
            _instance.SetZeroLevel(zeroLevel);
        }

        public void SetTestPattern(bool enable)
        {
            _instance.SetTestPattern(enable);
        }

        public void SetDelayAdjValue(uint value)
        {
            _instance.SetDelayAdjValue(value);
        }

        public void SetComlibDebug(bool enable)
        {
            _instance.SetComlibDebug(enable);
        }

        public int SetSDCard(bool enable)
        {
            // Gives the SD card status when the connector call succeeds, or a negative error code
            // when it fails. The inner SetSDCard shows how the value is mapped.
            return _instance.SetSDCard(enable);
        }

        public void Upgrade(int target, byte[] data, int size)
        {
            // Nothing is reported back from this call. Progress has to be polled through
            // UpgradeStatus, and an upgrade can be cancelled with UpgradeAbort.
            _instance.Upgrade(target, data, size);
        }

        public int UpgradeStatus(ref int progress, ref int error)
        {
            // The connector writes progress and error through the ref parameters. The return value
            // is the connector's own result code, passed through unchanged.
            return _instance.UpgradeStatus(ref progress, ref error);
        }

        public void UpgradeAbort()
        {
            _instance.UpgradeAbort();
        }

        public void SetTrigTypeKey()
        {
            _instance.SetTrigTypeKey();
        }

        public void DoTrigKey()
        {
            _instance.DoTrigKey();
        }

        public void SetTrigTypeTime(float trigTime)
        {
            _instance.SetTrigTypeTime(trigTime);
        }

        public void SetTrigTypeWheel(int resolutionTicks360, double dWheelCalibr, float fPointInterval, int direction)
        {
            _instance.SetTrigTypeWheel(resolutionTicks360, dWheelCalibr, fPointInterval, direction);
        }

        public bool StartMeasuring(ProfileDirection profileDirection, Guid profileId, int profileIndex, double offset)
        {
            // A true result means only that the start request was sent. Recording is confirmed
            // later, when MsgMeasuringStarted reaches the measuring handlers.
            return _instance.StartMeasuring(profileDirection, profileId, profileIndex, offset);
        }

        public void StartTraficData(uint millis)
        {
            _instance.StartTraficData(millis);
        }

        public void SyncStopMeasuring()
        {
            _instance.SyncStopMeasuring();
        }

        public void SetSyncStart()
        {
            _instance.SetSyncStart();
        }

        public void GetSyncState()
        {
            _instance.GetSyncState();
        }

        public void SetSyncStop()
        {
            _instance.SetSyncStop();
        }

        public void SyncTraces(uint startpos, uint stoppos)
        {
            _instance.SyncTraces(startpos, stoppos);
        }

        public void StopMeasuring(double profileLength)
        {
            _instance.StopMeasuring(profileLength);
        }

        public void StopTraficData()
        {
            _instance.StopTraficData();
        }

        public void SetRepairMode(REPAIRMODE repairMode)
        {
            _instance.SetRepairMode(repairMode);
        }

        public void GetAntennaStatus()
        {
            _instance.GetAntennaStatus();
        }

        public void OnAntennaStatus(Action<AntennaStatus> action)
        {
            _instance.OnAntennaStatus(action);
        }

        public void OnWheelPosition(Action<uint> action)
        {
            _instance.OnWheelPosition(action);
        }

        /// <summary>
        /// Owns all of the state: the flags, the receiver actors and the handler lists. There is
        /// one of these per process, reached through AntennaService._instance, so none of it is
        /// ever disposed or reset.
        /// </summary>
        private class AntennaServiceInstance
        {
            /// <summary>
            /// Set only inside the background task. Methods that first wait on _initializing are
            /// sure to see it assigned.
            /// </summary>
            private IActorSystemService _actorSystem;
            private IProjectService _projectService;
            private ICu4ComConnector _cu4ComConnector;
            /// <summary>
            /// Written on the receiver actors' threads when MsgConnected or MsgDisconnected is
            /// handled. IsConnected reads it without a lock.
            /// </summary>
            private bool _isConnected;
            /// <summary>
            /// True from the handling of MsgMeasuringStarted until MsgMeasuringStopped is handled.
            /// The shutdown handler uses it to decide whether a recording must be stopped before
            /// the shutdown RESPONSE is sent.
            /// </summary>
            private bool _isMeasuring;
            /// <summary>
            /// Starts unset and is set once the background setup has created every receiver. Nearly
            /// every command waits on it before using _actorSystem or a receiver.
            /// </summary>
            private ManualResetEventSlim _initializing;
            /// <summary>
            /// Set by MsgStopRalroNex.REQUEST and never cleared. Once it is set, StartMeasuring
            /// refuses to start, and every MsgMeasuringStopped sends a shutdown RESPONSE.
            /// </summary>
            private bool _isShutdown;

            /// <summary>
            /// Each receiver is created in the background task. Most are then put into a request
            /// message as the place the reply should go, and each one calls its matching handler
            /// list.
            /// </summary>
            private BoundaryReceiverActor _connectedReceiver;
            private BoundaryReceiverActor _disconnectedReceiver;
            private BoundaryReceiverActor _antennaSettingsReceiver;
            private BoundaryReceiverActor _gnssStatusReceiver;
            private BoundaryReceiverActor _batteryVoltageReceiver;
            private BoundaryReceiverActor _pingConnectionReceiver;
            private BoundaryReceiverActor _batteryStatusReceiver;
            private BoundaryReceiverActor _antennaStatsReceiver;
            private BoundaryReceiverActor _isMobileHotspotActivatedReceiver;

            private BoundaryReceiverActor _setClippedSamplesReceiver;
            private BoundaryReceiverActor _setFileSamplesReceiver;
            private BoundaryReceiverActor _setZeroLevelReceiver;
            private BoundaryReceiverActor _setTestPatternReceiver;
            private BoundaryReceiverActor _setDelayAdjReceiver;
            private BoundaryReceiverActor _setTrigTypeReceiver;
            private BoundaryReceiverActor _doKeyTrigReceiver;
            private BoundaryReceiverActor _traceReceiver;
            private BoundaryReceiverActor _startStopMeasuringReceiver;
            private BoundaryReceiverActor _traficDataReceiver;
            private BoundaryReceiverActor _onSystemStartedReceiver;
            private BoundaryReceiverActor _antennaStatusReceiver;
            private BoundaryReceiverActor _WheelPositionReceiver;

            /// <summary>
            /// Each handler list also serves as its own lock object. The lock is held both while
            /// adding a handler and while calling the handlers, so a handler is never added while
            /// the list is being looped over.
            /// </summary>
            private List<Action<TraceDataRecord>> _traceHandler = new List<Action<TraceDataRecord>>();
            private List<Action<AntennaProp>> _settingsHandler = new List<Action<AntennaProp>>();
            private List<Action<String>> _onConnected = new List<Action<string>>();
            private List<Action> _onDisconnected = new List<Action>();
            private List<Action<String>> _onFault = new List<Action<string>>();
            private List<Action<float>> _onAntennaVoltage = new List<Action<float>>();
            private List<Action> _onPingConnection = new List<Action>();
            private List<Action<BatteryStatus>> _onBatteryStatus = new List<Action<BatteryStatus>>();
            private List<Action<AntennaStats>> _onAntennaStats = new List<Action<AntennaStats>>();
            private List<Action<int>> _onGnssStatus = new List<Action<int>>();
            private List<Action<bool>> _onHotspotStatus = new List<Action<bool>>();
            private List<Action<int>> _onClippedSamples = new List<Action<int>>();
            private List<Action<int>> _onFileSamples = new List<Action<int>>();
            private List<Action<int>> _onZeroLevel = new List<Action<int>>();
            private List<Action<bool>> _onTestPattern = new List<Action<bool>>();
            /// <summary>
            /// Holds the handlers called when a MsgSetDelayAdjustValue reply arrives. They are
            /// registered through OnSetDelayAdjValue.
            /// </summary>
            private List<Action<uint>> _onLineAdj = new List<Action<uint>>();
            private List<Action> _onDoTrigKey = new List<Action>();
            private List<Action> _onTrigTypeKey = new List<Action>();
            private List<Action> _onTrigTypeTime = new List<Action>();
            private List<Action> _onTrigTypeWheel = new List<Action>();
            private List<Action> _onMeasuringStarted = new List<Action>();
            private List<Action> _onMeasuringStopped = new List<Action>();
            private List<Action<TraficData>> _onTraficData = new List<Action<TraficData>>();
            private List<Action> _onSystemStarted = new List<Action>();
            private List<Action<AntennaStatus>> _onAntennaStatus = new List<Action<AntennaStatus>>();
            private List<Action<uint>> _onWheelPosition= new List<Action<uint>>();

            /// <summary>
            /// Takes the connector and the project service from the caller instead of resolving
            /// them through DependencyService. The actor system is still fetched inside Initialize
            /// either way.
            /// </summary>
            public AntennaServiceInstance(ICu4ComConnector comconnector, IDataStoreService datastore, IProjectService projectService)
            {
                _projectService = projectService;
                _cu4ComConnector = comconnector;
                Initialize();
            }

            /// <summary>
            /// The constructor AntennaService uses. Both dependencies are resolved as global
            /// instances, so they are shared with the rest of the app.
            /// </summary>
            public AntennaServiceInstance()
            {
                _projectService = DependencyService.Get<IProjectService>(DependencyFetchTarget.GlobalInstance);
                _cu4ComConnector = DependencyService.Get<ICu4ComConnector>(DependencyFetchTarget.GlobalInstance);
                Initialize();
            }

            /// <summary>
            /// Runs in two phases. The synchronous part sets the flags and adds the shutdown
            /// subscription, so a shutdown request is handled even before the actors exist. The
            /// actor setup is then handed to a thread-pool task so that the constructor returns at
            /// once.
            /// </summary>
            private void Initialize()
            {
                _isConnected = false;
                _isMeasuring = false;
                _isShutdown = false;

                // A new ManualResetEventSlim starts unset, so commands called before the task
                // finishes will block in Wait.
                _initializing = new ManualResetEventSlim();

                // Shutdown handshake: every subsystem answers MsgStopRalroNex.REQUEST with a RESPONSE
                // tagged by its Subsystem. If a recording is running, the RESPONSE is held back
                // until the MsgMeasuringStopped handler sees _isShutdown set, so the profile is
                // closed before the app stops.
                MessagingCenter.Subscribe<MsgStopRalroNex>(this, MsgStopRalroNex.REQUEST, (x) =>
                {
                    // Set before branching, so any StartMeasuring that runs after this point
                    // returns false. It also lets the MsgMeasuringStopped handler know it must
                    // send the RESPONSE that is held back here.
                    _isShutdown = true;
                    if (_isMeasuring)
                    {
                        // The profile length is passed as 0. No RESPONSE is sent from here; it is
                        // sent when MsgMeasuringStopped is handled.
                        StopMeasuring(0);
                    }
                    else
                    {
                        // Nothing is recording, so the antenna subsystem answers the shutdown
                        // request straight away.
                        MessagingCenter.Send<MsgStopRalroNex>(new MsgStopRalroNex() { SubSystem = Subsystem.ANTENNA }, MsgStopRalroNex.RESPONSE);
                    }
                });

                _initializing.Reset();

                // The receivers and _actorSystem are available only once this task reaches Set at
                // its end. That is why the command methods wait on _initializing first.
                Task.Run(() =>
                {

                    // The actor system is resolved on this background thread, not in the
                    // constructor. It is used only by code that runs after the event is set.
                    _actorSystem = DependencyService.Get<IActorSystemService>(DependencyFetchTarget.GlobalInstance);
                    var router = _actorSystem.BoundaryRouter;

                    // Only these eight message types are subscribed on the boundary router. The
                    // other receivers are passed into the request messages that the command
                    // methods send; for example, MsgConnect carries _connectedReceiver.
                    router.Subscribe(typeof(MsgTraceReceived));
                    router.Subscribe(typeof(MsgBatteryVoltage));
                    router.Subscribe(typeof(MsgBatteryStatus));
                    router.Subscribe(typeof(MsgAntennaStats));
                    router.Subscribe(typeof(MsgGnssStatus));
                    router.Subscribe(typeof(MsgAntennaSettings));
                    router.Subscribe(typeof(MsgTraficData));
                    router.Subscribe(typeof(MsgWheelPosition));

                    _traceReceiver = router.CreateActor<BoundaryReceiverActor>(_actorSystem.Instance);
                    _traceReceiver.OnMessage<MsgTraceReceived>((Message msg) =>
                    {
                        // This exact-type check ignores messages of any derived type, even though
                        // OnMessage is already typed. The cast on the next lines depends on the
                        // check.
                        if (msg.GetType() == typeof(MsgTraceReceived))
                        {
                            // Handlers run on the receiving actor's thread while the list lock is
                            // held. A handler that tries to register on this same list from that
                            // thread would change the list in the middle of the foreach, which
                            // makes List throw InvalidOperationException. A registration from
                            // another thread simply waits until the loop ends.
                            lock (_traceHandler)
                            {
                                foreach (var cb in _traceHandler)
                                {
                                    cb(((MsgTraceReceived)msg).TraceData);
                                }
                            }
                        }
                    });

                    _onSystemStartedReceiver = router.CreateActor<BoundaryReceiverActor>(_actorSystem.Instance);
                    _onSystemStartedReceiver.OnMessage<MsgSystemStarted>((Message msg) =>
                    {
                        if (msg.GetType() == typeof(MsgSystemStarted))
                        {
                            lock (_onSystemStarted)
                            {
                                foreach (var cb in _onSystemStarted)
                                {
                                    cb();
                                }
                            }
                        }
                    });

                    _connectedReceiver = router.CreateActor<BoundaryReceiverActor>(_actorSystem.Instance);
                    _connectedReceiver.OnMessage<MsgConnected>((Message msg) =>
                    {
                        // Set before the type check, so any message delivered to this receiver
                        // marks the service as connected. Handlers therefore already see
                        // IsConnected return true.
                        _isConnected = true;
                        if (msg.GetType() == typeof(MsgConnected))
                        {
                            lock (_onConnected)
                            {
                                foreach (var cb in _onConnected)
                                {
                                    // Each connected handler receives the AntennaType string
                                    // carried by the message.
                                    cb(((MsgConnected)msg).AntennaType);
                                }
                            }
                        }
                    });

                    _disconnectedReceiver = router.CreateActor<BoundaryReceiverActor>(_actorSystem.Instance);
                    _disconnectedReceiver.OnMessage<MsgDisconnected>((Message msg) =>
                    {
                        // Cleared before the handlers run, so a disconnect handler that calls
                        // IsConnected gets false.
                        _isConnected = false;
                        if (msg.GetType() == typeof(MsgDisconnected))
                        {
                            lock (_onDisconnected)
                            {
                                foreach (var cb in _onDisconnected)
                                {
                                    cb();
                                }
                            }
                        }
                    });

                    _antennaSettingsReceiver = router.CreateActor<BoundaryReceiverActor>(_actorSystem.Instance);
                    _antennaSettingsReceiver.OnMessage<MsgAntennaSettings>((Message msg) =>
                    {
                        if (msg.GetType() == typeof(MsgAntennaSettings))
                        {
                            lock (_settingsHandler)
                            {
                                foreach (var cb in _settingsHandler)
                                {
                                    cb(((MsgAntennaSettings)msg).Properties);
                                }
                            }
                        }
                    });

                    _gnssStatusReceiver = router.CreateActor<BoundaryReceiverActor>(_actorSystem.Instance);
                    _gnssStatusReceiver.OnMessage<MsgGnssStatus>((Message msg) =>
                    {
                        if (msg.GetType() == typeof(MsgGnssStatus))
                        {
                            lock (_onGnssStatus)
                            {
                                foreach (var cb in _onGnssStatus)
                                {
                                    cb(((MsgGnssStatus)msg).Status);
                                }
                            }
                        }
                    });

                    // Fed both by the router subscription to MsgBatteryVoltage and by the request
                    // that GetBatteryVoltage sends.
                    _batteryVoltageReceiver = router.CreateActor<BoundaryReceiverActor>(_actorSystem.Instance);
                    _batteryVoltageReceiver.OnMessage<MsgBatteryVoltage>((Message msg) =>
                    {
                        if (msg.GetType() == typeof(MsgBatteryVoltage))
                        {
                            lock (_onAntennaVoltage)
                            {
                                foreach (var cb in _onAntennaVoltage)
                                {
                                    cb(((MsgBatteryVoltage)msg).Voltage);
                                }
                            }
                        }
                    });

                    // Answers the MsgPingConnection that GetBatteryVoltage sends alongside every
                    // voltage request.
                    _pingConnectionReceiver = router.CreateActor<BoundaryReceiverActor>(_actorSystem.Instance);
                    _pingConnectionReceiver.OnMessage<MsgPingConnection>((Message msg) =>
                    {
                        if (msg.GetType() == typeof(MsgPingConnection))
                        {
                            lock (_onPingConnection)
                            {
                                foreach (var cb in _onPingConnection)
                                {
                                    cb();
                                }
                            }
                        }
                    });

                    _batteryStatusReceiver = router.CreateActor<BoundaryReceiverActor>(_actorSystem.Instance);
                    _batteryStatusReceiver.OnMessage<MsgBatteryStatus>((Message msg) =>
                    {
                        if (msg.GetType() == typeof(MsgBatteryStatus))
                        {
                            lock (_onBatteryStatus)
                            {
                                foreach (var cb in _onBatteryStatus)
                                {
                                    cb(((MsgBatteryStatus)msg).BatteryStatus);
                                }
                            }
                        }
                    });

                    _antennaStatsReceiver = router.CreateActor<BoundaryReceiverActor>(_actorSystem.Instance);
                    _antennaStatsReceiver.OnMessage<MsgAntennaStats>((Message msg) =>
                    {
                        if (msg.GetType() == typeof(MsgAntennaStats))
                        {
                            lock (_onAntennaStats)
                            {
                                foreach (var cb in _onAntennaStats)
                                {
                                    cb(((MsgAntennaStats)msg).AntennaStats);
                                }
                            }
                        }
                    });

                    _doKeyTrigReceiver = router.CreateActor<BoundaryReceiverActor>(_actorSystem.Instance);
                    _doKeyTrigReceiver.OnMessage<MsgDoKeyTrig>((Message msg) =>
                    {
                        if (msg.GetType() == typeof(MsgDoKeyTrig))
                        {
                            lock (_onDoTrigKey)
                            {
                                foreach (var cb in _onDoTrigKey)
                                {
                                    cb();
                                }
                            }
                        }
                    });

                    _isMobileHotspotActivatedReceiver = router.CreateActor<BoundaryReceiverActor>(_actorSystem.Instance);
                    _isMobileHotspotActivatedReceiver.OnMessage<MsgMobileHotspotActivated>((Message msg) =>
                    {
                        if (msg.GetType() == typeof(MsgMobileHotspotActivated))
                        {
                            lock (_onHotspotStatus)
                            {
                                foreach (var cb in _onHotspotStatus)
                                {
                                    cb(((MsgMobileHotspotActivated)msg).Activated);
                                }
                            }
                        }
                    });

                    _setClippedSamplesReceiver = router.CreateActor<BoundaryReceiverActor>(_actorSystem.Instance);
                    _setClippedSamplesReceiver.OnMessage<MsgClippedSamples>((Message msg) =>
                    {
                        if (msg.GetType() == typeof(MsgClippedSamples))
                        {
                            lock (_onClippedSamples)
                            {
                                foreach (var cb in _onClippedSamples)
                                {
                                    cb(((MsgClippedSamples)msg).ClippedSamples);
                                }
                            }
                        }
                    });

                    _setFileSamplesReceiver = router.CreateActor<BoundaryReceiverActor>(_actorSystem.Instance);
                    _setFileSamplesReceiver.OnMessage<MsgSetFileSamples>((Message msg) =>
                    {
                        if (msg.GetType() == typeof(MsgSetFileSamples))
                        {
                            lock (_onFileSamples)
                            {
                                foreach (var cb in _onFileSamples)
                                {
                                    cb(((MsgSetFileSamples)msg).FileSamples);
                                }
                            }
                        }
                     });

                    _setZeroLevelReceiver = router.CreateActor<BoundaryReceiverActor>(_actorSystem.Instance);
                    _setZeroLevelReceiver.OnMessage<MsgSetZeroLevel>((Message msg) =>
                    {
                        if (msg.GetType() == typeof(MsgSetZeroLevel))
                        {
                            lock (_onZeroLevel)
                            {
                                foreach (var cb in _onZeroLevel)
                                {
                                    cb(((MsgSetZeroLevel)msg).ZeroLevel);
                                }
                            }
                        }
                    });

                    _setTestPatternReceiver = router.CreateActor<BoundaryReceiverActor>(_actorSystem.Instance);
                    _setTestPatternReceiver.OnMessage<MsgSetTestPattern>((Message msg) =>
                    {
                        if (msg.GetType() == typeof(MsgSetTestPattern))
                        {
                            lock (_onTestPattern)
                            {
                                foreach (var cb in _onTestPattern)
                                {
                                    cb(((MsgSetTestPattern)msg).Enabled);
                                }
                            }
                        }
                    });

                    _setDelayAdjReceiver = router.CreateActor<BoundaryReceiverActor>(_actorSystem.Instance);
                    _setDelayAdjReceiver.OnMessage<MsgSetDelayAdjustValue>((Message msg) =>
                    {
                        if (msg.GetType() == typeof(MsgSetDelayAdjustValue))
                        {
                            lock (_onLineAdj)
                            {
                                foreach (var cb in _onLineAdj)
                                {
                                    cb(((MsgSetDelayAdjustValue)msg).Value);
                                }
                            }
                        }
                    });

                    // One receiver serves all three trigger types. The value sent by
                    // SetTrigTypeTime, SetTrigTypeKey or SetTrigTypeWheel decides which handler
                    // list runs when the reply arrives.
                    _setTrigTypeReceiver = router.CreateActor<BoundaryReceiverActor>(_actorSystem.Instance);
                    _setTrigTypeReceiver.OnMessage<MsgTrigType>((Message msg) =>
                    {
                        if (msg.GetType() == typeof(MsgTrigType))
                        {
                            // These are three separate checks, and each reply matches at most one
                            // of them. A TrigType other than Time, Wheel or Key calls no handlers.
                            if (((MsgTrigType)msg).TrigType == TRIGTYPE.Time)
                            {
                                lock (_onTrigTypeTime)
                                {
                                    foreach (var cb in _onTrigTypeTime)
                                    {
                                        cb();
                                    }
                                }
                            }

                            if (((MsgTrigType)msg).TrigType == TRIGTYPE.Wheel)
                            {
                                lock (_onTrigTypeWheel)
                                {
                                    foreach (var cb in _onTrigTypeWheel)
                                    {
                                        cb();
                                    }
                                }
                            }

                            if (((MsgTrigType)msg).TrigType == TRIGTYPE.Key)
                            {
                                lock (_onTrigTypeKey)
                                {
                                    foreach (var cb in _onTrigTypeKey)
                                    {
                                        cb();
                                    }
                                }
                            }
                        }
                    });

                    // A single receiver handles both MsgMeasuringStarted and MsgMeasuringStopped,
                    // so the _isMeasuring flag is changed from both handlers on this one actor.
                    _startStopMeasuringReceiver = router.CreateActor<BoundaryReceiverActor>(_actorSystem.Instance);
                    _startStopMeasuringReceiver.OnMessage<MsgMeasuringStarted>((Message msg) =>
                    {
                        if (msg.GetType() == typeof(MsgMeasuringStarted))
                        {
                            lock (_onMeasuringStarted)
                            {
                                foreach (var cb in _onMeasuringStarted)
                                {
                                    cb();
                                }
                                // Set only after the start handlers have returned, and while the
                                // lock is held. A shutdown request handled while those handlers
                                // are still running sees false and answers at once, without
                                // stopping the recording.
                                _isMeasuring = true;
                            }
                        }
                    });
                    _startStopMeasuringReceiver.OnMessage<MsgMeasuringStopped>((Message msg) =>
                    {
                        if (msg.GetType() == typeof(MsgMeasuringStopped))
                        {
                            lock (_onMeasuringStopped)
                            {
                                foreach (var cb in _onMeasuringStopped)
                                {
                                    cb();
                                }
                                // Cleared before the shutdown check, so a MsgStopRalroNex request
                                // arriving after this point answers at once rather than calling
                                // StopMeasuring again.
                                _isMeasuring = false;
                                // Sends the shutdown RESPONSE held back by the MsgStopRalroNex
                                // handler. It runs on every stop once _isShutdown is set, so a
                                // stop that did not come from shutdown also sends it.
                                if (_isShutdown)
                                {
                                    MessagingCenter.Send<MsgStopRalroNex>(new MsgStopRalroNex() { SubSystem = Subsystem.ANTENNA }, MsgStopRalroNex.RESPONSE);
                                }
                            }
                        }
                    });


                    // The same receiver is passed to StartTraficData and StopTraficData. It is
                    // also fed by the router subscription to MsgTraficData.
                    _traficDataReceiver = router.CreateActor<BoundaryReceiverActor>(_actorSystem.Instance);
                    _traficDataReceiver.OnMessage<MsgTraficData>((Message msg) =>
                    {
                        if (msg.GetType() == typeof(MsgTraficData))
                        {
                            lock (_onTraficData)
                            {
                                foreach (var cb in _onTraficData)
                                {
                                    cb(((MsgTraficData)msg).TraficData);
                                }
                            }
                        }
                    });

                    // Named in the request that GetAntennaStatus sends. Each status reply is given
                    // to the OnAntennaStatus handlers.
                    _antennaStatusReceiver = router.CreateActor<BoundaryReceiverActor>(_actorSystem.Instance);
                    _antennaStatusReceiver.OnMessage<MsgAntennaStatus>((Message msg) =>
                    {
                        if (msg.GetType() == typeof(MsgAntennaStatus))
                        {
                            lock (_onAntennaStatus)
                            {
                                foreach (var cb in _onAntennaStatus)
                                {
                                    cb(((MsgAntennaStatus)msg).Status);
                                }
                            }
                        }
                    });

                    // No request method in this class passes this receiver. Wheel positions reach
                    // it through the router subscription to MsgWheelPosition.
                    _WheelPositionReceiver = router.CreateActor<BoundaryReceiverActor>(_actorSystem.Instance);
                    _WheelPositionReceiver.OnMessage<MsgWheelPosition>((Message msg) =>
                    {
                        if (msg.GetType() == typeof(MsgWheelPosition))
                        {
                            lock (_onWheelPosition)
                            {
                                foreach (var cb in _onWheelPosition)
                                {
                                    cb(((MsgWheelPosition)msg).WheelPosition);
                                }
                            }
                        }
                    });

                    // Sent only after every receiver exists, so replies to anything logged from
                    // here on already have somewhere to go.
                    _actorSystem.Tell(new MsgLogStart());

                    _actorSystem.Log(SEVERITY.Info, "Antenna Service initialized.");

                    // Releases every caller blocked in Wait. The event stays set for good, so
                    // later commands pass through without blocking.
                    _initializing.Set();
                });


            }

            public void Connect()
            {
                // Wait has no timeout. A caller on the UI thread is blocked until the background
                // setup completes.
                _initializing.Wait();
                _actorSystem.Tell(new MsgConnect(_connectedReceiver));
            }

            public void GetAntennaStatus()
            {
                _initializing.Wait();
                // The request names _antennaStatusReceiver, so the answer is handled by the
                // OnAntennaStatus handler list.
                _actorSystem.Tell(new MsgGetAntennaStatus(_antennaStatusReceiver));
            }

            public void GetAntennaSettings()
            {
                _initializing.Wait();
                _actorSystem.Tell(new MsgGetAntennaSettings(_antennaSettingsReceiver));
            }

            /// <summary>
            /// Requests the GNSS status. The reply goes to _gnssStatusReceiver and from there to
            /// the handlers added with OnGnssStatus.
            /// </summary>
            public void GetGpsStatus()
            {
                _initializing.Wait();
                _actorSystem.Tell(new MsgGetGnssStatus(_gnssStatusReceiver));
            }

            public void GetBatteryVoltage()
            {
                _initializing.Wait();
                _actorSystem.Tell(new MsgGetBatteryVoltage(_batteryVoltageReceiver));
                // Every voltage request is followed by a connection ping. Its reply is handled by
                // the _pingConnectionReceiver handlers.
                _actorSystem.Tell(new MsgPingConnection(_pingConnectionReceiver));
            }

            public void SetFileSamples(int fileSamples)
            {
                _initializing.Wait();
                // The reply to _setFileSamplesReceiver carries the file-sample value back to the
                // OnSetFileSamples handlers.
                _actorSystem.Tell(new MsgSetFileSamples(_setFileSamplesReceiver, fileSamples));
            }

            public void SetZeroLevel(int zeroLevel)
            {
                _initializing.Wait();
                _actorSystem.Tell(new MsgSetZeroLevel(_setZeroLevelReceiver, zeroLevel));
            }

            public void SetTestPattern(bool enablePattern)
            {
                _initializing.Wait();
                // The reply calls the OnSetTestPattern handlers with the Enabled value carried in
                // the reply.
                _actorSystem.Tell(new MsgSetTestPattern(_setTestPatternReceiver, enablePattern));
            }

            public void SetDelayAdjValue(uint value)
            {
                _initializing.Wait();
                _actorSystem.Tell(new MsgSetDelayAdjustValue(_setDelayAdjReceiver, value));
            }

            public void SetComlibDebug(bool enableDebug)
            {
                // Goes straight to the connector without waiting on _initializing and without
                // going through the actor system, so it works even before setup is done.
                _cu4ComConnector.SetComlibDebug(enableDebug);
            }

            /// <summary>
            /// Folds the connector's result and the status it writes into one int. A result of 0
            /// returns the status; any other result is returned as a negative number. For example,
            /// a result of 0 with status 1 gives 1, a result of 5 gives -5, and a result of -2
            /// stays -2.
            /// </summary>
            public int SetSDCard(bool enable)
            {
                int ret = -1;
                int status = -1;
                // The connector fills in status through the ref parameter. Both locals start at
                // -1, so -1 remains if the connector leaves status untouched.
                ret = _cu4ComConnector.SetSDCard(enable, ref status);
                if (ret == 0)
                {
                    return status;
                }
                if (ret > 0)
                {
                    // Makes positive error codes negative, so callers can tell an error apart from
                    // a status that is zero or higher.
                    ret = -1 * ret;
                }
                return ret;
            }

            public void Upgrade(int target, byte[] data, int size)
            {
                // Sends the upgrade to the actor system with no receiver named, so this class
                // calls no handlers for it. Progress and cancelling go directly to the connector,
                // through UpgradeStatus and UpgradeAbort.
                _actorSystem.Tell(new MsgUpgrade() { target = target, data = data, size = size });
            }

            public int UpgradeStatus(ref int progress, ref int error)
            {
                // Runs synchronously against the connector. The ref values are whatever the
                // connector writes, and this method reads nothing back from the actor system.
                return _cu4ComConnector.UpgradeStatus(ref progress, ref error);
            }

            public void UpgradeAbort()
            {
                _cu4ComConnector.UpgradeAbort();
            }

            public void SetTrigTypeTime(float trigTime)
            {
                _initializing.Wait();
                // Only TrigTime is filled in for this trigger type. The reply to
                // _setTrigTypeReceiver, carrying TRIGTYPE.Time, runs the OnSetTrigTypeTime
                // handlers.
                _actorSystem.Tell(new MsgSetTrigType(_setTrigTypeReceiver) { TrigType = TRIGTYPE.Time, TrigTime = trigTime });
            }

            public void SetTrigTypeKey()
            {
                _initializing.Wait();
                // No extra parameters are sent for key triggering. The reply runs the
                // OnSetTrigTypeKey handlers.
                _actorSystem.Tell(new MsgSetTrigType(_setTrigTypeReceiver) { TrigType = TRIGTYPE.Key });
            }

            public void DoTrigKey()
            {
                _initializing.Wait();
                // Fires a single key trigger. The MsgDoKeyTrig reply runs the OnDoTrigKey
                // handlers.
                _actorSystem.Tell(new MsgDoKeyTrig(_doKeyTrigReceiver));
            }

            /// <summary>
            /// Returns false without sending anything after shutdown has begun, or when the project
            /// service gives back an empty filename. Otherwise it prepares the profile files and
            /// sends the start request.
            /// </summary>
            public bool StartMeasuring(ProfileDirection profileDirection, Guid profileId, int profileIndex, double offset)
            {
                _initializing.Wait();
                if (!_isShutdown)
                {
                    // Globals.ProfileID is updated before the filename is asked for, so it holds
                    // the new id even when the start fails and false is returned.
                    Globals.ProfileID = profileId.ToString();
                    _actorSystem.Log(SEVERITY.Info, $"Antenna Service: StartMeasuring({profileDirection},{profileIndex},{offset}) ProjectID={Globals.ProjectID} ProfileID={Globals.ProfileID}");

                    // The filename depends on both the direction and the index of the profile. An
                    // empty string means no file could be assigned.
                    string filename = _projectService.GetNewProfileFilename(profileDirection, profileIndex);
                    if (filename != "")
                    {
                        // Only 2D projects get a separate marker file for each profile index, and
                        // it is created before the start request is sent.
                        if (_projectService.GetProjectType() == ProjectType.Project2D)
                        {
                            _projectService.CreateIndividualMarkerFile(profileIndex);
                        }

                        // The reply target is the actor system itself rather than a boundary
                        // receiver. _isMeasuring changes only when MsgMeasuringStarted is handled,
                        // not here.
                        _actorSystem.Tell(new MsgStartMeasuring(_actorSystem.Instance, filename, profileDirection, offset, true));
                        return true;
                    }
                    else
                    {
                        _actorSystem.Log(SEVERITY.Error, $"Antenna Service: StartMeasuring failed. GetNewProfileFilename failed");
                    }
                }
                return false;
            }

            /// <summary>
            /// Only sends the stop request and leaves _isMeasuring as it is. The
            /// MsgMeasuringStopped handler clears the flag and sends any pending shutdown RESPONSE.
            /// </summary>
            public void StopMeasuring(double profileLength)
            {
                _initializing.Wait();
                _actorSystem.Tell(new MsgStopMeasuring(_actorSystem.Instance, profileLength, true));
            }

            /// <summary>
            /// This and the other sync methods below name the actor system instance as the reply
            /// target, so their answers call no handler list in this class.
            /// </summary>
            public void SyncStopMeasuring()
            {
                _initializing.Wait();
                _actorSystem.Tell(new MsgSyncStopMeasuring(_actorSystem.Instance));
            }
            public void SetSyncStart()
            {
                _initializing.Wait();
                _actorSystem.Tell(new MsgInitSync(_actorSystem.Instance));
            }

            public void GetSyncState()
            {
                _initializing.Wait();
                _actorSystem.Tell(new MsgGetSyncState(_actorSystem.Instance));
            }

            public void SetSyncStop()
            {
                _initializing.Wait();
                _actorSystem.Tell(new MsgStopSync(_actorSystem.Instance));
            }

            public void SyncTraces(uint startpos, uint stoppos)
            {
                _initializing.Wait();
                // startpos and stoppos are passed on unchanged; this method neither checks them
                // nor reorders them.
                _actorSystem.Tell(new MsgSyncTraces(_actorSystem.Instance, startpos, stoppos));

            }

            public void SetTrigTypeWheel(int resolutionTicks360, double dWheelCalibr, float fPointInterval, int direction)
            {
                _initializing.Wait();
                // Wheel triggering sends the tick resolution, the calibration, the point interval
                // and the direction together in one message. The reply runs the OnSetTrigTypeWheel
                // handlers.
                _actorSystem.Tell(new MsgSetTrigType(_setTrigTypeReceiver)
                {
                    TrigType = TRIGTYPE.Wheel,
                    ResolutionTicks360 = resolutionTicks360,
                    WheelCalibr = dWheelCalibr,
                    PointInterval = fPointInterval,
                    Direction = direction
                });
            }

            public void StartTraficData(uint millis)
            {
                _initializing.Wait();
                // millis is passed on unchanged. Traffic data then arrives at _traficDataReceiver
                // and goes to the OnTraficData handlers until StopTraficData is called.
                _actorSystem.Tell(new MsgStartTrafficData(_traficDataReceiver, millis));
            }

            public void StopTraficData()
            {
                _initializing.Wait();
                _actorSystem.Tell(new MsgStopTrafficData(_traficDataReceiver));
            }

            public void SetRepairMode(REPAIRMODE repairMode)
            {
                _initializing.Wait();
                // The reply goes to the actor system instance, so no handler in this class is
                // called for a repair-mode change.
                _actorSystem.Tell(new MsgSetRepairMode(_actorSystem.Instance, repairMode));
            }

            public bool IsConnected()
            {
                // Does not wait on _initializing, so it returns false before setup completes, as
                // it does before any MsgConnected.
                return _isConnected;
            }

            /// <summary>
            /// Every registration method follows this pattern. Contains compares delegates by
            /// method and target, so adding the same delegate twice keeps only one copy, while two
            /// separate lambdas are both kept. The lists exist from field setup, so handlers can be
            /// registered before the background setup finishes.
            /// </summary>
            public void OnBatteryVoltage(Action<float> action)
            {
                lock (_onAntennaVoltage)
                {
                    // The check and the Add happen under the same lock that the dispatch loop
                    // takes. A registration therefore never runs at the same time as a dispatch of
                    // this list.
                    if (!_onAntennaVoltage.Contains(action))
                    {
                        _onAntennaVoltage.Add(action);
                    }
                }
            }

            public void OnBatteryStatus(Action<BatteryStatus> action)
            {
                lock (_onBatteryStatus)
                {
                    if (!_onBatteryStatus.Contains(action))
                    {
                        _onBatteryStatus.Add(action);
                    }
                }
            }

            /// <summary>
            /// Fed by MsgTrigType replies that carry TRIGTYPE.Wheel, which follow a call to
            /// SetTrigTypeWheel.
            /// </summary>
            public void OnSetTrigTypeWheel(Action action)
            {
                lock (_onTrigTypeWheel)
                {
                    if (!_onTrigTypeWheel.Contains(action))
                    {
                        _onTrigTypeWheel.Add(action);
                    }
                }
            }

            /// <summary>
            /// Fed by MsgTrigType replies that carry TRIGTYPE.Time, which follow a call to
            /// SetTrigTypeTime.
            /// </summary>
            public void OnSetTrigTypeTime(Action action)
            {
                lock (_onTrigTypeTime)
                {
                    if (!_onTrigTypeTime.Contains(action))
                    {
                        _onTrigTypeTime.Add(action);
                    }
                }
            }

            /// <summary>
            /// Fed by MsgTrigType replies that carry TRIGTYPE.Key, which follow a call to
            /// SetTrigTypeKey.
            /// </summary>
            public void OnSetTrigTypeKey(Action action)
            {
                lock (_onTrigTypeKey)
                {
                    if (!_onTrigTypeKey.Contains(action))
                    {
                        _onTrigTypeKey.Add(action);
                    }
                }
            }

			public void OnDoTrigKey(Action action)
			{
                lock (_onDoTrigKey)
                {
                    if (!_onDoTrigKey.Contains(action))
                    {
                        _onDoTrigKey.Add(action);
                    }
                }
			}

			/// <summary>
			/// The handlers are given the ClippedSamples count from MsgClippedSamples replies.
			/// </summary>
			public void OnSetClippedSamples(Action<int> action)
            {
                lock (_onClippedSamples)
                {
                    if (!_onClippedSamples.Contains(action))
                    {
                        _onClippedSamples.Add(action);
                    }
                }
            }

            public void OnSetFileSamples(Action<int> action)
            {
                lock (_onFileSamples)
                {
                    if (!_onFileSamples.Contains(action))
                    {
                        _onFileSamples.Add(action);
                    }
                }
            }

            public void OnSetZeroLevel(Action<int> action)
            {
                lock (_onZeroLevel)
                {
                    if (!_onZeroLevel.Contains(action))
                    {
                        _onZeroLevel.Add(action);
                    }
                }
            }

            public void OnSetTestPattern(Action<bool> action)
            {
                lock (_onTestPattern)
                {
                    if (!_onTestPattern.Contains(action))
                    {
                        _onTestPattern.Add(action);
                    }
                }
            }

            /// <summary>
            /// Adds to the list dispatched when a MsgSetDelayAdjustValue reply arrives, after
            /// SetDelayAdjValue has been called.
            /// </summary>
            public void OnSetDelayAdjValue(Action<uint> action)
            {
                lock (_onLineAdj)
                {
                    if (!_onLineAdj.Contains(action))
                    {
                        _onLineAdj.Add(action);
                    }
                }
            }

            /// <summary>
            /// Earlier connections are not replayed to a handler added later. A late caller must
            /// check IsConnected for the current state.
            /// </summary>
            public void OnConnected(Action<string> action)
            {
                lock (_onConnected)
                {
                    if (!_onConnected.Contains(action))
                    {
                        _onConnected.Add(action);
                    }
                }
            }

            public void OnDisconnected(Action action)
            {
                lock (_onDisconnected)
                {
                    if (!_onDisconnected.Contains(action))
                    {
                        _onDisconnected.Add(action);
                    }
                }
            }

            /// <summary>
            /// Trace handlers are called once per received trace record while the list lock is
            /// held. A handler that runs long keeps that lock, which delays any registration on
            /// this list until it returns.
            /// </summary>
            public void OnTraceReceived(Action<TraceDataRecord> traceHandler)
            {
                lock (_traceHandler)
                {
                    if (!_traceHandler.Contains(traceHandler))
                    {
                        _traceHandler.Add(traceHandler);
                    }
                }
            }

            public void OnAntennaSettings(Action<AntennaProp> action)
            {
                lock (_settingsHandler)
                {
                    if (!_settingsHandler.Contains(action))
                    {
                        _settingsHandler.Add(action);
                    }
                }
            }

            public void OnFault(Action<string> action)
            {
                lock (_onFault)
                {
                    if (!_onFault.Contains(action))
                    {
                        _onFault.Add(action);
                    }
                }
            }

            /// <summary>
            /// These handlers run before _isMeasuring becomes true. From inside them, a shutdown
            /// request would not stop the recording that is just starting.
            /// </summary>
            public void OnMeasuringStarted(Action action)
            {
                lock (_onMeasuringStarted)
                {
                    if (!_onMeasuringStarted.Contains(action))
                    {
                        _onMeasuringStarted.Add(action);
                    }
                }
            }
            /// <summary>
            /// These handlers run before _isMeasuring is cleared and before any shutdown RESPONSE
            /// is sent.
            /// </summary>
            public void OnMeasuringStopped(Action action)
            {
                lock (_onMeasuringStopped)
                {
                    if (!_onMeasuringStopped.Contains(action))
                    {
                        _onMeasuringStopped.Add(action);
                    }
                }
            }

            public void OnTraficData(Action<TraficData> action)
            {
                lock (_onTraficData)
                {
                    if (!_onTraficData.Contains(action))
                    {
                        _onTraficData.Add(action);
                    }
                }
            }

            public void OnGnssStatus(Action<Int32> action)
            {
                lock (_onGnssStatus)
                {
                    if (!_onGnssStatus.Contains(action))
                    {
                        _onGnssStatus.Add(action);
                    }
                }
            }

            public void OnHotspotStatus(Action<Boolean> action)
            {
                lock (_onHotspotStatus)
                {
                    if (!_onHotspotStatus.Contains(action))
                    {
                        _onHotspotStatus.Add(action);
                    }
                }
            }

			/// <summary>
			/// Fed by MsgSystemStarted messages that reach _onSystemStartedReceiver.
			/// </summary>
			public void OnSystemStarted(Action action)
            {
                lock (_onSystemStarted)
                {
                    if (!_onSystemStarted.Contains(action))
                    {
                        _onSystemStarted.Add(action);
                    }
                }
            }

            public void OnAntennaStatus(Action<AntennaStatus> action)
            {
                lock (_onAntennaStatus)
                {
                    if (!_onAntennaStatus.Contains(action))
                    {
                        _onAntennaStatus.Add(action);
                    }
                }
            }

            /// <summary>
            /// Fed by the router subscription to MsgWheelPosition. Each handler receives the
            /// WheelPosition value carried by the message.
            /// </summary>
            public void OnWheelPosition(Action<uint> action)
            {
                lock (_onWheelPosition)
                {
                    if (!_onWheelPosition.Contains(action))
                    {
                        _onWheelPosition.Add(action);
                    }
                }
            }
        }
    }
}
