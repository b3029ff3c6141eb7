using System;
using System.Threading.Tasks;
using RalroNex.Interfaces;
using RalroNex.Services.Actors;
using RalroNex.Services.Messages;
using Xamarin.Forms;
using static RalroNex.Services.Cu4ComLib;

namespace RalroNex.Services
{
    /// <summary>
    /// The 3D grid page's link to the antenna, over IAntennaService: connection and measuring
    /// state, the trigger the antenna reports in its settings, and the stop of a grid line with
    /// the line's length.
    /// </summary>
    public class GridProjectPageService : IGridProjectPageService
    {
        /// <summary>
        /// How long StopMeasuring waits for the file actor to finish the line's files.
        /// </summary>
        private const int StopTimeoutMs = 10000;

        private readonly IAntennaService _antenna;
        private readonly IActorSystemService _actorSystem;

        private AntennaProp _antennaProp;
        private bool _isMeasuring;
        private uint _lastTraceNr;
        private uint _wheelPos;
        private TaskCompletionSource<bool> _stopped;

        public GridProjectPageService()
        {
            _antenna = DependencyService.Get<IAntennaService>();
            _actorSystem = DependencyService.Get<IActorSystemService>();

            // Registered before any page handler, so those handlers already see the new state.
            _antenna.OnAntennaSettings(props => _antennaProp = props);
            _antenna.OnTraceReceived(trace => _lastTraceNr = trace.traceNr);
            _antenna.OnWheelPosition(pos => _wheelPos = pos);
            _antenna.OnMeasuringStarted(() =>
            {
                _lastTraceNr = 0;
                _isMeasuring = true;
            });
            _antenna.OnMeasuringStopped(() =>
            {
                _isMeasuring = false;
            });
            // The antenna reports the stop before Rd7FileActor has finished the line's .rd7 and
            // .rad; the stop ends when it has.
            _actorSystem.RootActor.CreateActor<BoundaryReceiverActor>(_actorSystem.Instance)
                .OnMessage<MsgRd7Closed>(msg => _stopped?.TrySetResult(true));
        }

        public bool IsMeasuring => _isMeasuring;

        public uint WheelPos => _wheelPos;

        /// <summary>
        /// The antenna numbers its trigger 0 time, 1 wheel, 2 key. Until the settings arrive this
        /// reads Time.
        /// </summary>
        public TRIGTYPE TrigType =>
            _antennaProp.trigType == 0 ? TRIGTYPE.Time : _antennaProp.trigType == 1 ? TRIGTYPE.Wheel : TRIGTYPE.Key;

        /// <summary>
        /// Metres per trace on the wheel trigger.
        /// </summary>
        public double DistanceInterval => _antennaProp.distInterval;

        /// <summary>
        /// Seconds per trace on the time trigger.
        /// </summary>
        public double TimeInterval => _antennaProp.timeInterval;

        /// <summary>
        /// Stops the line with its length, the distance from the first to the last trace, and
        /// completes when the line's files are written (or after StopTimeoutMs).
        /// </summary>
        public async Task StopMeasuring()
        {
            var stopped = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _stopped = stopped;
            uint lastTrace = _lastTraceNr;
            double profileLength = lastTrace > 1 ? (lastTrace - 1) * DistanceInterval : 0.0;
            await Task.Run(() => _antenna.StopMeasuring(profileLength));
            await Task.WhenAny(stopped.Task, Task.Delay(StopTimeoutMs));
        }

        public Task GetBatteryVoltage()
        {
            return Task.Run(() => _antenna.GetBatteryVoltage());
        }

        public void Connect()
        {
            _antenna.Connect();
        }

        public void OnTrace(Action handler)
        {
            _antenna.OnTraceReceived(trace => handler());
        }

        public void OnConnect(Action<string> onConnected)
        {
            _antenna.OnConnected(onConnected);
        }

        public void OnDisconnect(Action onDisconnected)
        {
            _antenna.OnDisconnected(onDisconnected);
        }

        public void OnMeasuringStarted(Action onStartMeasuring)
        {
            _antenna.OnMeasuringStarted(onStartMeasuring);
        }

        public void OnMeasuringStopped(Action onStopMeasuring)
        {
            _antenna.OnMeasuringStopped(onStopMeasuring);
        }

        public void OnVoltage(Action<float> onVoltage)
        {
            _antenna.OnBatteryVoltage(onVoltage);
        }

        public Task Log(string error)
        {
            _actorSystem.Log(SEVERITY.Error, error);
            return Task.CompletedTask;
        }
    }
}
