using static RalroNex.Services.Cu4ComLib;
using RalroNex.Models;
using RalroNex.Services.Actors;
using RalroNex.Services.Utils;

namespace RalroNex.Services.Messages
{
    /// <summary>
    /// Set the antenna parameter settings message.
    /// </summary>
    public class MsgAntennaSettings : Message
    {
        /// <summary>
        /// antenna type property.
        /// </summary>
        public readonly AntennaProp Properties;

        /// <summary>
        /// .ctor..
        /// </summary>
        public MsgAntennaSettings()
            : base()
        {
        }

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        /// <param name="props">antenna type settings.</param>
        public MsgAntennaSettings(Actor sender, AntennaProp props)
            : base(sender)
        {
            // The parameterless constructor leaves Properties at its default because it is
            // readonly and only this overload assigns it.
            Properties = props;
        }
    }

    /// <summary>
    /// Clipped samples message.
    /// </summary>
    public class MsgClippedSamples : Message
    {
        /// <summary>
        /// the number of clipped samples in last heart beat.
        /// </summary>
        public int ClippedSamples;

        /// <summary>
        /// .ctor
        /// </summary>
        public MsgClippedSamples()
            : base()
        {
        }

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        /// <param name="clipped">number of clipped samples.</param>
        public MsgClippedSamples(Actor sender, int clipped)
            : base(sender)
        {
            // This holds a count for the period the sender reports. No range check is made here.
            ClippedSamples = clipped;
        }
    }

    /// <summary>
    /// ReadAntennaSettings message.
    /// </summary>
    public class MsgGetAntennaSettings : Message
    {
        /// <summary>
        /// .ctor.
        /// </summary>
        public MsgGetAntennaSettings() : base()
        {
        }

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        public MsgGetAntennaSettings(Actor sender) : base(sender)
        {
        }
    }

    /// <summary>
    /// Gnss status message.
    /// </summary>
    public class MsgGnssStatus : Message
    {
        /// <summary>
        /// the gnss status in last heart beat.
        /// </summary>
        public readonly int Status;

        /// <summary>
        /// .ctor
        /// </summary>
        public MsgGnssStatus()
            : base()
        {
        }

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        /// <param name="status">gnss status.</param>
        public MsgGnssStatus(Actor sender, int status)
            : base(sender)
        {
            // Status is readonly. It can only be set through this constructor and stays 0 when the
            // parameterless one is used.
            Status = status;
        }
    }

    /// <summary>
    /// MsgBatteryVoltage. Raised because heartbeat received.
    /// </summary>
    public class MsgBatteryVoltage : Message
    {
        /// <summary>
        /// the battery voltage in last heart beat.
        /// </summary>
        public readonly float Voltage;

        /// <summary>
        /// id in case of a request..
        /// </summary>
        public ulong RequestId;

        /// <summary>
        /// .ctor
        /// </summary>
        public MsgBatteryVoltage()
            : base()
        {
        }

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        /// <param name="voltage">The battery voltage message.</param>
        public MsgBatteryVoltage(Actor sender, float voltage)
            : base(sender)
        {
            // RequestId is not set by either constructor. It stays 0 unless the creator assigns it
            // after construction.
            Voltage = voltage;
        }
    }

    /// <summary>
    /// MsgBatteryStatus. Raised when data received..
    /// </summary>
    public class MsgBatteryStatus : Message
    {
        /// <summary>
        /// the battery status in last heart beat.
        /// </summary>
        public readonly BatteryStatus BatteryStatus;

        /// <summary>
        /// .ctor
        /// </summary>
        public MsgBatteryStatus()
            : base()
        {
        }

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        /// <param name="batteryStatus">The battery status message.</param>
        public MsgBatteryStatus(Actor sender, BatteryStatus batteryStatus)
            : base(sender)
        {
            // The value is stored as given. If BatteryStatus is a reference type, receivers share
            // the sender's instance.
            BatteryStatus = batteryStatus;
        }
    }

    /// <summary>
    /// MsgAntennaStats. Raised because antennaStats received.
    /// </summary>
    public class MsgAntennaStats : Message
    {
        /// <summary>
        /// the antennaStats in last heart beat.
        /// </summary>
        public readonly AntennaStats AntennaStats;

        /// <summary>
        /// .ctor
        /// </summary>
        public MsgAntennaStats()
            : base()
        {
        }

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        /// <param name="antennaStats">The antenna stats.</param>
        public MsgAntennaStats(Actor sender, AntennaStats antennaStats)
            : base(sender)
        {
            // The value is stored as given without copying, so receivers see the same AntennaStats
            // the sender passed.
            AntennaStats = antennaStats;
        }
    }

    /// <summary>
    /// GnssStatus message.
    /// </summary>
    public class MsgGetGnssStatus : Message
    {
        /// <summary>
        /// Ctor.
        /// </summary>
        public MsgGetGnssStatus()
            : base()
        {
        }

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        public MsgGetGnssStatus(Actor sender)
            : base(sender)
        {
        }
    }

    /// <summary>
    /// Battery voltage message.
    /// </summary>
    public class MsgGetBatteryVoltage : Message
    {
        /// <summary>
        /// Ctor.
        /// </summary>
        public MsgGetBatteryVoltage()
            : base()
        {
        }

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        public MsgGetBatteryVoltage(Actor sender)
            : base(sender)
        {
        }
    }

    /// <summary>
    /// PingConn message.
    /// </summary>
    public class MsgPingConnection : Message
    {
        /// <summary>
        /// Ctor.
        /// </summary>
        public MsgPingConnection()
            : base()
        {
        }

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        public MsgPingConnection(Actor sender)
            : base(sender)
        {
        }
    }

    /// <summary>
    /// Sent to generate a dummy key trig..
    /// </summary>
    public class MsgDoKeyTrig : Message
    {
        /// <summary>
        /// Ctor.
        /// </summary>
        public MsgDoKeyTrig()
            : base()
        {
        }

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        public MsgDoKeyTrig(Actor sender) : base(sender)
        {
        }
    }

    /// <summary>
    /// SetFileSamples msg.
    /// </summary>
    public class MsgSetFileSamples : Message
    {
        /// <summary>
        /// File samples.
        /// </summary>
        public int FileSamples;

        /// <summary>
        /// Ctor.
        /// </summary>
        public MsgSetFileSamples() : base()
        {
        }

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        /// <param name="samples">nr of samples per trace.</param>
        public MsgSetFileSamples(Actor sender, int samples)
            : base(sender)
        {
            // No check is made that the sample count is positive. Receivers must validate it.
            FileSamples = samples;
        }
    }

    /// <summary>
    /// SetZeroLevel msg.
    /// </summary>
    public class MsgSetZeroLevel : Message
    {
        /// <summary>
        /// Zero level.
        /// </summary>
        public int ZeroLevel;

        /// <summary>
        /// Ctor.
        /// </summary>
        public MsgSetZeroLevel() : base()
        {
        }

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        /// <param name="zeroLevel">zero level (0-4095).</param>
        public MsgSetZeroLevel(Actor sender, int zeroLevel)
            : base(sender)
        {
            // The documented range 0 to 4095 is not enforced here. Any int is stored.
            ZeroLevel = zeroLevel;
        }
    }

    /// <summary>
    /// Set delay adjust value (line adjustment).
    /// </summary>
    public class MsgSetDelayAdjustValue : Message
    {
        /// <summary>
        /// Delay adjust value.
        /// </summary>
        public readonly uint Value;

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        /// <param name="value">The delay adjust value.</param>
        public MsgSetDelayAdjustValue(Actor sender, uint value)
            : base(sender)
        {
            Value = value;
        }
    }

    /// <summary>
    /// Set test pattern.
    /// </summary>
    public class MsgSetTestPattern : Message
    {
        /// <summary>
        /// Flag indicating whether to set test pattern.
        /// </summary>
        public readonly bool Enabled;

        /// <summary>
        /// Ctor.
        /// </summary>
        public MsgSetTestPattern()
            : base()
        {
        }

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        /// <param name="enabled">True to enable test pattern.</param>
        public MsgSetTestPattern(Actor sender, bool enabled)
            : base(sender)
        {
            // Enabled is readonly and false when the parameterless constructor is used.
            Enabled = enabled;
        }
    }

    /// <summary>
    /// Set trig type message.
    /// </summary>
    public class MsgSetTrigType : Message
    {
        /// <summary>
        /// Trig type. Distance or time.
        /// </summary>
        public TRIGTYPE TrigType;

        /// <summary>
        /// Trig time (in milliseconds).
        /// </summary>
        public float TrigTime;

        /// <summary>
        /// Resolution ticks (1/360 of wheel revolution).
        /// </summary>
        public int ResolutionTicks360;

        /// <summary>
        /// Wheel diameter calibration.
        /// </summary>
        public double WheelCalibr;

        /// <summary>
        /// Distance trig interval (m).
        /// </summary>
        public float PointInterval;

        /// <summary>
        /// Direction of measuring..
        /// </summary>
        public int Direction;

        /// <summary>
        /// .ctor.
        /// </summary>
        public MsgSetTrigType()
            : base()
        {
        }

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        public MsgSetTrigType(Actor sender)
            : base(sender)
        {
        }
    }

    /// <summary>
    /// Upgrade message.
    /// </summary>
    public class MsgUpgrade : Message
    {
        /// <summary>
        /// target being upgraded.
        /// </summary>
        public int target;

        /// <summary>
        /// upgrade file in memory.
        /// </summary>
        public byte[] data;

        /// <summary>
        /// upgrade filesize.
        /// </summary>
        public int size;

        /// <summary>
        /// Ctor.
        /// </summary>
        public MsgUpgrade() : base()
        {
        }

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        public MsgUpgrade(Actor sender) : base(sender)
        {
        }
    }

    /// <summary>
    /// Set repairmode message.
    /// </summary>
    public class MsgSetRepairMode : Message
    {
        /// <summary>
        /// Repair mode.
        /// </summary>
        public readonly REPAIRMODE RepairMode;

        /// <summary>
        /// Ctor.
        /// </summary>
        public MsgSetRepairMode()
            : base()
        {
        }

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="sender">sender.</param>
        /// <param name="mode">The repair mode.</param>
        public MsgSetRepairMode(Actor sender, REPAIRMODE mode)
            : base(sender)
        {
            // The repair mode is fixed at construction, and the parameterless constructor leaves
            // it at the enum's zero value.
            RepairMode = mode;
        }
    }
}
