using static RalroNex.Services.Cu4ComLib;
using RalroNex.Models;
using RalroNex.Models.Enums;
using RalroNex.Services.Actors;

namespace RalroNex.Services.Messages
{
    /// <summary>
    /// Msg containing trafic data.
    /// </summary>
    public class MsgTraficData : Message
    {
        /// <summary>
        /// Struct containing trafic data.
        /// </summary>
        public readonly TraficData TraficData;

        /// <summary>
        /// Ctor.
        /// </summary>
        public MsgTraficData() : base()
        {
        }

        /// <summary>
        /// Construct a this instance.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="traficData">The trafic data.</param>
        public MsgTraficData(Actor sender, TraficData traficData) : base(sender)
        {
            // The trafic data is stored as passed and cannot be replaced after construction.
            TraficData = traficData;
        }
    }

    /// <summary>
    /// Message To start sending data.
    /// </summary>
    public class MsgStartTrafficData : Message
    {
        /// <summary>
        /// the interval time..
        /// </summary>
        public readonly uint Millis;

        /// <summary>
        /// Ctor.
        /// </summary>
        public MsgStartTrafficData() : base()
        {
        }

        /// <summary>
        /// Construct.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="millis">millis between measures.</param>
        public MsgStartTrafficData(Actor sender, uint millis) :
            base(sender)
        {
            // Millis is unsigned, so a negative interval cannot be expressed. A value of 0 is
            // accepted unchanged.
            Millis = millis;
        }
    }

    /// <summary>
    /// Message To stop sending data.
    /// </summary>
    public class MsgStopTrafficData : Message
    {
        /// <summary>
        /// Ctor.
        /// </summary>
        public MsgStopTrafficData() : base()
        {
        }

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="sender">The sender.</param>
        public MsgStopTrafficData(Actor sender)
            : base(sender)
        {
        }
    }

    /// <summary>
    /// Msg to get ccounted traffik.
    /// </summary>
    public class MsgGetTrafficData : Message
    {
        /// <summary>
        /// Ctor.
        /// </summary>
        public MsgGetTrafficData() : base()
        {
        }

        /// <summary>
        /// Construct object.
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        public MsgGetTrafficData(Actor sender) : base(sender)
        {
        }
    }

    /// <summary>
    /// Msg to init measure.
    /// </summary>
    public class MsgTrigType : Message
    {
        /// <summary>
        /// Trig type (spatial or time).
        /// </summary>
        public TRIGTYPE TrigType;

        /// <summary>
        /// Trig time (millisec between each profile).
        /// </summary>
        public float TrigTime;

        /// <summary>
        /// Trig condition.
        /// </summary>
        public int TrigCondition;

        /// <summary>
        /// Distance interval between each profile.
        /// </summary>
        public double DistInterval;

        /// <summary>
        /// Wheel calibration factor in mm.
        /// </summary>
        public double WheelCalibr;

        /// <summary>
        /// Direction of measuring..
        /// </summary>
        public int Direction;

        /// <summary>
        /// Ctor.
        /// </summary>
        public MsgTrigType() : base()
        {
        }

        /// <summary>
        /// Construct object.
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        public MsgTrigType(Actor sender) : base(sender)
        {
        }
    }

    /// <summary>
    /// Get antenna status.
    /// </summary>
    public class MsgGetAntennaStatus : Message
    {
        /// <summary>
        /// Ctor.
        /// </summary>
        public MsgGetAntennaStatus() : base()
        {
        }

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        public MsgGetAntennaStatus(Actor sender)
            : base(sender)
        {
        }
    }

    /// <summary>
    /// Antenna status message.
    /// </summary>
    public class MsgAntennaStatus : Message
    {
        /// <summary>
        /// Status information read from antenna.
        /// </summary>
        public readonly AntennaStatus Status;

        /// <summary>
        /// Ctor.
        /// </summary>
        public MsgAntennaStatus() : base()
        {
        }

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        /// <param name="status">The status.</param>
        public MsgAntennaStatus(Actor sender, AntennaStatus status) : base(sender)
        {
            // The status is stored as given. Senders that reuse an AntennaStatus instance share it
            // with receivers.
            Status = status;
        }
    }

    /// <summary>
    /// Send wheel position.
    /// </summary>
    public class MsgWheelPosition : Message
    {
        /// <summary>
        /// Wheel position.
        /// </summary>
        public readonly uint WheelPosition;

        /// <summary>
        /// Ctor.
        /// </summary>
        public MsgWheelPosition() : base()
        {
        }

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        /// <param name="wheelPosition">The wheel position.</param>
        public MsgWheelPosition(Actor sender, uint wheelPosition) : base(sender)
        {
            // The wheel position is unsigned, so it cannot carry a negative count.
            WheelPosition = wheelPosition;
        }
    }

    /// <summary>
    /// Message to connect to the antenna.
    /// </summary>
    public class MsgConnect : Message
    {
        /// <summary>
        /// Ctor.
        /// </summary>
        public MsgConnect()
            : base()
        {
        }

        /// <summary>
        /// Construct.
        /// </summary>
        /// <param name="sender">The sender.</param>
        public MsgConnect(Actor sender)
            : base(sender)
        {
        }
    }

    /// <summary>
    /// Message when connected to a antenna.
    /// </summary>
    public class MsgConnected : Message
    {
        /// <summary>
        /// Broad cast this to all actors.
        /// </summary>
        public override bool Broadcast
        {
            // Returning true makes every actor receive connection notices, not only a direct
            // recipient.
            get
            {
                // Because this is a constant, overriding classes cannot turn broadcast off per
                // instance.
                return true;
            }
        }

        /// <summary>
        /// Antenna type read.
        /// </summary>
        public readonly string AntennaType;

        /// <summary>
        /// Ctor.
        /// </summary>
        public MsgConnected() : base()
        {
        }

        /// <summary>
        /// Construct the message.
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        /// <param name="antennaType">The antenna type read.</param>
        public MsgConnected(Actor sender, string antennaType) : base(sender)
        {
            // AntennaType is kept as read. Null is possible when the parameterless constructor is
            // used.
            AntennaType = antennaType;
        }
    }

    /// <summary>
    /// Message to disconnect to a connecting device.
    /// </summary>
    public class MsgDisconnect : Message
    {
        /// <summary>
        /// Ctor.
        /// </summary>
        public MsgDisconnect()
            : base()
        {
        }

        /// <summary>
        /// Construct.
        /// </summary>
        /// <param name="sender">The sender.</param>
        public MsgDisconnect(Actor sender)
            : base(sender)
        {
        }
    }

    /// <summary>
    /// Message sent when a disconnect has been done.
    /// </summary>
    public class MsgDisconnected : Message
    {
        /// <summary>
        /// Broad cast this to all actors.
        /// </summary>
        public override bool Broadcast
        {
            // The disconnect notice is broadcast so every actor can drop connection-dependent
            // state.
            get
            {
                // This is fixed at true for all instances of this message.
                return true;
            }
        }

        /// <summary>
        /// Ctor.
        /// </summary>
        public MsgDisconnected()
            : base()
        {
        }

        /// <summary>
        /// Construct.
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        public MsgDisconnected(Actor sender)
            : base(sender)
        {
        }
    }

    /// <summary>
    /// Message to reconnect to a connecting device.
    /// </summary>
    public class MsgReconnect : Message
    {
        /// <summary>
        /// Ctor.
        /// </summary>
        public MsgReconnect()
            : base()
        {
        }

        /// <summary>
        /// Construct.
        /// </summary>
        /// <param name="sender">The sender.</param>
        public MsgReconnect(Actor sender)
            : base(sender)
        {
        }
    }

    /// <summary>
    /// Message sent when reconnecting has been done.
    /// </summary>
    public class MsgReconnected : Message
    {
        /// <summary>
        /// Ctor.
        /// </summary>
        public MsgReconnected()
            : base()
        {
        }

        /// <summary>
        /// Construct.
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        public MsgReconnected(Actor sender)
            : base(sender)
        {
        }
    }
}
