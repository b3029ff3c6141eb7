/*
 * Forms the root of the actor graph. On initialization it creates an IoActorV2 child through
 * CreateActor and subscribes that child to a list of message types. The list runs from antenna
 * settings and connection requests to trace data, traffic control, repair mode and upgrades. The
 * root handles nothing itself.
 */
using RalroNex.Services.Messages;

namespace RalroNex.Services.Actors
{
    /// <summary>
    /// <para>
    /// The starting point for the processing graph
    /// </para>
    /// </summary>
    public class RootActor : Actor
    {

        //--------------------------------------------------
        //      Methods
        //--------------------------------------------------
        public override void Initialize(Actor parent, ActorSystem actorsystem)
        {
            // Base initialization runs before the child is created and subscribed.
            base.Initialize(parent, actorsystem);

            // Create actors and subscribe to topics
            IoActorV2 ioActor = this.CreateActor<IoActorV2>(actorsystem);
            // The subscribed types include requests addressed to the antenna, such as
            // MsgGetAntennaSettings and MsgConnect, as well as reports such as MsgTracesReceived,
            // MsgBatteryVoltage and MsgAntennaStats.
            ioActor.Subscribe(typeof(MsgGetAntennaSettings));
            ioActor.Subscribe(typeof(MsgAntennaSettings));
            ioActor.Subscribe(typeof(MsgGetBatteryVoltage));
            ioActor.Subscribe(typeof(MsgPingConnection));
            ioActor.Subscribe(typeof(MsgGetGnssStatus));
            ioActor.Subscribe(typeof(MsgSetFileSamples));
            ioActor.Subscribe(typeof(MsgSetZeroLevel));
            ioActor.Subscribe(typeof(MsgSetTestPattern));
            ioActor.Subscribe(typeof(MsgSetTrigType));
            ioActor.Subscribe(typeof(MsgDoKeyTrig));
            ioActor.Subscribe(typeof(MsgConnect));
            ioActor.Subscribe(typeof(MsgReconnect));
            ioActor.Subscribe(typeof(MsgBatteryVoltage));
            ioActor.Subscribe(typeof(MsgBatteryStatus));
            ioActor.Subscribe(typeof(MsgAntennaStats));
            ioActor.Subscribe(typeof(MsgGnssStatus));
            ioActor.Subscribe(typeof(MsgStartTrafficData));
            ioActor.Subscribe(typeof(MsgStopTrafficData));
            ioActor.Subscribe(typeof(MsgTraceReceived));
            ioActor.Subscribe(typeof(MsgTracesReceived));
            ioActor.Subscribe(typeof(MsgStartTrafficData));
            ioActor.Subscribe(typeof(MsgStopTrafficData));
            ioActor.Subscribe(typeof(MsgSetRepairMode));
            ioActor.Subscribe(typeof(MsgGetAntennaStatus));
            ioActor.Subscribe(typeof(MsgSetDelayAdjustValue));
            ioActor.Subscribe(typeof(MsgUpgrade));
        }

        /// <summary>
        /// Returns Done without inspecting the message; the subscribed I/O actor does the work.
        /// </summary>
        protected override int OnReceived(Message m)
        {
            return Done;
        }
    }
}
