using System.Threading.Tasks;
using RalroNex.Interfaces;
using RalroNex.Services.Messages;
using Xamarin.Forms;

namespace RalroNex.Services
{
    /// <summary>
    /// The antenna state the 2D page reads: the trigger type from the antenna settings and the
    /// wheel position from the wheel messages, kept as they arrive.
    /// </summary>
    public class GXPageService : IGXPageService
    {
        private readonly IAntennaService _antenna;
        private readonly IActorSystemService _actorSystem;

        public uint WheelPos { get; private set; }

        public TRIGTYPE TrigType { get; private set; } = TRIGTYPE.Time;

        public GXPageService()
        {
            _antenna = DependencyService.Get<IAntennaService>();
            _actorSystem = DependencyService.Get<IActorSystemService>();
            // The antenna numbers its trigger types time 0, wheel 1, key 2, as RadFile reads them.
            _antenna.OnAntennaSettings(props => TrigType = props.trigType == 1 ? TRIGTYPE.Wheel : props.trigType == 2 ? TRIGTYPE.Key : TRIGTYPE.Time);
            _antenna.OnWheelPosition(pos => WheelPos = pos);
        }

        /// <summary>
        /// The request waits for the antenna service to finish starting, so it runs off the
        /// caller's thread; the voltage comes back through IAntennaService.OnBatteryVoltage.
        /// </summary>
        public Task GetBatteryVoltage()
        {
            return Task.Run(() => _antenna.GetBatteryVoltage());
        }

        public Task Log(string error)
        {
            _actorSystem.Log(SEVERITY.Error, error);
            return Task.CompletedTask;
        }
    }
}
