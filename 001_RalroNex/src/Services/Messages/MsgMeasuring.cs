using System.Collections.Generic;
using System.Linq;
using static RalroNex.Services.Cu4ComLib;
using RalroNex.Models.Enums;
using RalroNex.Services.Actors;
using RalroNex.Services.Utils;
using RalroNex.Models;
using System;

namespace RalroNex.Services.Messages
{
    /// <summary>
    /// Heartbeat message.
    /// </summary>
    public class MsgHeartbeat : Message
    {
        /// <summary>
        /// Ctor.
        /// </summary>
        public MsgHeartbeat()
            : base()
        {
        }

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        public MsgHeartbeat(Actor sender)
            : base(sender)
        {
        }
    }

    /// <summary>
    /// MsgMeasuringStarted. Misused to broadcast start measure over the bus..
    /// </summary>
    public class MsgMeasuringStarted : Message
    {
        /// <summary>
        /// Broad cast this to all actors.
        /// </summary>
        public override bool Broadcast
        {
            // The measuring-started notice goes to every actor rather than to a single target.
            get
            {
                return true;
            }
        }

        /// <summary>
        /// .ctor.
        /// </summary>
        public MsgMeasuringStarted() : base()
        {
        }

        /// <summary>
        /// .ctor
        /// </summary>
        /// <param name="sender">but is always the antenna.</param>
        public MsgMeasuringStarted(Actor sender)
            : base(sender)
        {
        }
    }

    /// <summary>
    /// MsgMeasuringStopped. Sent when measuring has stopped.
    /// </summary>
    public class MsgMeasuringStopped : Message
    {
        /// <summary>
        /// Broad cast this to all actors.
        /// </summary>
        public override bool Broadcast
        {
            // The measuring-stopped notice is broadcast so all actors see the end of a
            // measurement.
            get
            {
                return true;
            }
        }

        /// <summary>
        /// .ctor.
        /// </summary>
        public MsgMeasuringStopped() : base()
        {
        }

        /// <summary>
        /// .ctor
        /// </summary>
        /// <param name="sender">but is always the antenna.</param>
        public MsgMeasuringStopped(Actor sender)
            : base(sender)
        {
        }
    }

    /// <summary>
    /// The message forcing antenna to stop measuring.
    /// </summary>
    public class MsgSyncStopMeasuring : Message
    {
        /// <summary>
        /// Broad cast this to all actors.
        /// </summary>
        public override bool Broadcast
        {
            // This is broadcast so every actor holding measurement state receives the forced stop.
            get
            {
                return true;
            }
        }

        /// <summary>
        /// .ctor.
        /// </summary>
        public MsgSyncStopMeasuring()
            : base()
        {
        }

        /// <summary>
        /// .ctor.
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        public MsgSyncStopMeasuring(Actor sender)
            : base(sender)
        {
        }
    }

    /// <summary>
    /// MsgInitSync. Initiate sync procedure to send missing traces to server.
    /// </summary>
    public class MsgInitSync : Message
    {
        /// <summary>
        /// Broad cast this to all actors.
        /// </summary>
        public override bool Broadcast
        {
            // The sync start is broadcast to all actors.
            get
            {
                return true;
            }
        }

        /// <summary>
        /// .ctor.
        /// </summary>
        public MsgInitSync() : base()
        {
        }

        /// <summary>
        /// .ctor.
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        public MsgInitSync(Actor sender)
            : base(sender)
        {
        }
    }

    /// <summary>
    /// MsgGetSyncState. Request sync state.
    /// </summary>
    public class MsgGetSyncState : Message
    {
        /// <summary>
        /// Broad cast this to all actors.
        /// </summary>
        public override bool Broadcast
        {
            // The sync state request is broadcast, so any actor able to answer receives it.
            get
            {
                return true;
            }
        }

        /// <summary>
        /// .ctor.
        /// </summary>
        public MsgGetSyncState()
            : base()
        {
        }

        /// <summary>
        /// .ctor.
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        public MsgGetSyncState(Actor sender)
            : base(sender)
        {
        }
    }

    /// <summary>
    /// MsgStopSync.
    /// </summary>
    public class MsgStopSync : Message
    {
        /// <summary>
        /// Broad cast this to all actors.
        /// </summary>
        public override bool Broadcast
        {
            // The sync stop is broadcast to all actors.
            get
            {
                return true;
            }
        }

        /// <summary>
        /// .ctor.
        /// </summary>
        public MsgStopSync()
            : base()
        {
        }

        /// <summary>
        /// .ctor.
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        public MsgStopSync(Actor sender)
            : base(sender)
        {
        }
    }

    /// <summary>
    /// MsgSyncTraces to send a range of traces in a project to the server.
    /// </summary>
    public class MsgSyncTraces : Message
    {
        /// <summary>
        /// Broad cast this to all actors.
        /// </summary>
        public override bool Broadcast
        {
            // The trace range request is broadcast to all actors.
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Starting trace to update.,
        /// </summary>
        public uint StartPos;

        /// <summary>
        /// Stopping trace to update.
        /// </summary>
        public uint StopPos;

        /// <summary>
        /// .ctor.
        /// </summary>
        public MsgSyncTraces()
            : base()
        {
        }

        /// <summary>
        /// .ctor.
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        /// <param name="startpos">Start of trace numbers to update.</param>
        /// <param name="stoppos">Stop of trace numbers to update.</param>
        public MsgSyncTraces(Actor sender, uint startpos, uint stoppos)
            : base(sender)
        {
            // The start and stop trace numbers are stored unchecked. StartPos greater than StopPos
            // is not rejected here.
            StartPos = startpos;
            StopPos = stoppos;
        }
    }

    /// <summary>
    /// MsgStartMeasuring. Start measuring.
    /// </summary>
    public class MsgStartMeasuring : Message
    {
        /// <summary>
        /// Broad cast this to all actors.
        /// </summary>
        public override bool Broadcast
        {
            // The measurement start is broadcast to every actor.
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Base filename for profile.
        /// </summary>
        public readonly string BaseFilename;

        /// <summary>
        /// Flag indicating whether correlation data is used.
        /// </summary>
        public readonly bool CorFile;

        /// <summary>
        /// Project type.
        /// </summary>
        public readonly ProjectType ProjectType;

        /// <summary>
        /// Profile direction.
        /// </summary>
        public readonly ProfileDirection ProfileDirection;

        /// <summary>
        /// Offset from start.
        /// </summary>
        public readonly double Offset;

        /// <summary>
        /// .ctor.
        /// </summary>
        public MsgStartMeasuring()
            : base()
        {
        }

        /// <summary>
        /// .ctor.
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        /// <param name="basefilename">The base filename for profile.</param>
        /// <param name="offset">offset in meters from start.</param>
        /// <param name="corFile">True if correlation data collected.</param>
        public MsgStartMeasuring(Actor sender, string basefilename, ProfileDirection profileDirection, double offset,
            bool corFile = true) :
            base(sender)
        {
            // The base file name is stored as given. A null or empty name is not rejected.
            BaseFilename = basefilename;
            CorFile = corFile;
            ProfileDirection = profileDirection;
            // The project type is derived only from the direction. Horizontal and Vertical both
            // map to 3D, Random maps to 2D, and any other value maps to Undefined.
            switch(profileDirection)
            {
                case ProfileDirection.Horizontal:
                    ProjectType= ProjectType.Project3D;
                    break;
                case ProfileDirection.Vertical:
                    ProjectType = ProjectType.Project3D;
                    break;
                case ProfileDirection.Random:
                    ProjectType = ProjectType.Project2D;
                    break;
                default:
                    ProjectType = ProjectType.Undefined;
                    break;
            }

                // The offset is taken as meters from start, as the parameter describes, and stored
                // without a range check.
                Offset = offset;
        }
    }

    /// <summary>
    /// MsgStopMeasuring. Stop measuring.
    /// </summary>
    public class MsgStopMeasuring : Message
    {
        /// <summary>
        /// Broad cast this to all actors.
        /// </summary>
        public override bool Broadcast
        {
            // The measurement stop is broadcast to every actor.
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Flag indicating whether to close cor file.
        /// </summary>
        public bool CorFile;

        /// <summary>
        /// Distance between profiles.
        /// </summary>
        public double Distance;

        /// <summary>
        /// .ctor.
        /// </summary>
        public MsgStopMeasuring()
            : base()
        {
        }

        /// <summary>
        /// .ctor.
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        /// <param name="distance">distance between profiles.</param>
        /// <param name="corFile">specifies having RD7 file.</param>
        public MsgStopMeasuring(Actor sender, double distance, bool corFile = true)
            : base(sender)
        {
            // CorFile defaults to true when the caller omits it.
            CorFile = corFile;
            Distance = distance;
        }
    }

    /// <summary>
    /// Poll message.. Sends poll and updates pollbar with time left and receives.
    /// </summary>
    public class MsgPoll : Message
    {
        /// <summary>
        /// Ctor.
        /// </summary>
        public MsgPoll() : base()
        {
        }

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        public MsgPoll(Actor sender) : base(sender)
        {
        }
    }

    /// <summary>
    /// Trace received.
    /// </summary>
    public class MsgTraceReceived : Message
    {
        /// <summary>
        /// Trace data.
        /// </summary>
        public readonly TraceDataRecord TraceData;

        /// <summary>
        /// Samples as an int [] array.
        /// </summary>
        public int[] Samples;

        /// <summary>
        /// Ctor..
        /// </summary>
        public MsgTraceReceived() : base()
        {
        }

        /// <summary>
        /// Construct a MsgTraceReceived.
        /// </summary>
        /// <param name="tracedata">Trace info. like GPS.</param>
        /// <param name="samples">The samples received.</param>
        public MsgTraceReceived(Actor sender, TraceDataRecord tracedata, int[] samples) : base(sender)
        {
            // The trace record is kept by reference. Only the sample array is copied.
            TraceData = tracedata;
            // ToArray makes a separate copy, so the sender can reuse its buffer without changing
            // this message. A null samples argument throws ArgumentNullException.
            Samples = samples.ToArray();
        }
    }

    /// <summary>
    /// Traces received.
    /// </summary>
    public class MsgTracesReceived : Message
    {
        /// <summary>
        /// Trace data.
        /// </summary>
        public List<TraceReceived> TraceDataList;

        /// <summary>
        /// Ctor..
        /// </summary>
        public MsgTracesReceived() : base()
        {
        }

        /// <summary>
        /// Construct a MsgTracesReceived.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="tracedataList">The list of traces.</param>
        public MsgTracesReceived(Actor sender, List<TraceReceived> tracedataList) : base(sender)
        {
            // The list is kept by reference, so adding to or clearing it afterwards changes what
            // receivers see.
            TraceDataList = tracedataList;
        }
    }

    /// <summary>
    /// MsgAdditionalData data received.
    /// </summary>
    public class MsgAdditionalData : Message
    {
        /// <summary>
        /// Ctor.
        /// </summary>
        public MsgAdditionalData() : base()
        {
        }

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        public MsgAdditionalData(Actor sender) : base(sender)
        {
        }
    }

    /// <summary>
    /// The Msg cor raw data.
    /// </summary>
    public class MsgCorData : Message
    {
        /// <summary>
        /// The trace number for which the other raw data was received.
        /// </summary>
        public readonly uint TraceNo;

        /// <summary>
        /// The timestamp for the other data.
        /// </summary>
        public readonly DateTime TimeStamp;

        /// <summary>
        /// The latitude for the other data.
        /// </summary>
        public readonly double Latitude;

        /// <summary>
        /// The longitude for the other data.
        /// </summary>
        public readonly double Longitude;

        /// <summary>
        /// The altitude for the other data.
        /// </summary>
        public readonly double Altitude;

        /// <summary>
        /// The fix for the other data.
        /// </summary>
        public readonly int Fix;

        /// <summary>
        /// Sync flag.
        /// </summary>
        public readonly bool SyncInProgress;

        /// <summary>
        /// Flag indicating that the format is cartesian..
        /// </summary>
        public readonly bool CartesianFormat;

        /// <summary>
        /// .ctor.
        /// </summary>
        public MsgCorData()
            : base()
        {
        }

        /// <summary>
        /// Construct a MsgCorData instance. Used by measurecontroller when tracedata received..
        /// </summary>
        /// <param name="traceno">The trace number.</param>
        /// <param name="latitude">The latitude.</param>
        /// <param name="longitude">The longitude.</param>
        /// <param name="altitude">The altitude.</param>
        /// <param name="fix">The fix.</param>
        public MsgCorData(Actor sender, uint traceno, DateTime timestamp, double latitude, double longitude, double altitude, int fix, bool syncInProgress, bool cartesianFormat = false)
            : base(sender)
        {
            // All position fields are fixed at construction. The parameterless constructor leaves
            // them at 0, false and DateTime.MinValue.
            TraceNo = traceno;
            TimeStamp = timestamp;
            Latitude = latitude;
            Longitude = longitude;
            Altitude = altitude;
            Fix = fix;
            SyncInProgress = syncInProgress;
            // CartesianFormat defaults to false when the caller omits it.
            CartesianFormat = cartesianFormat;
        }
    }

    /// <summary>
    /// The Msg trace pps timedata.
    /// </summary>
    public class MsgTracePpsTimeData : Message
    {
        /// <summary>
        /// The trace number for which the other raw data was received.
        /// </summary>
        public readonly uint TraceNo;

        /// <summary>
        /// The timestamp for the other data.
        /// </summary>
        public readonly DateTime TimeStamp;

        /// <summary>
        /// .ctor.
        /// </summary>
        public MsgTracePpsTimeData()
            : base()
        {
        }

        /// <summary>
        /// Construct a MsgTracePpsTimeData instance.
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        /// <param name="traceno">The trace number.</param>
        /// <param name="timestamp">The timestamp.</param>
        public MsgTracePpsTimeData(Actor sender, uint traceno, DateTime timestamp)
            : base(sender)
        {
            // The trace number and timestamp are fixed here and default to 0 and DateTime.MinValue
            // otherwise.
            TraceNo = traceno;
            TimeStamp = timestamp;
        }
    }

    /// <summary>
    /// The trace time msg.
    /// </summary>
    public class MsgTraceTimeData : Message
    {
        /// <summary>
        /// The trace number.
        /// </summary>
        public readonly uint TraceNo;

        /// <summary>
        /// the date time.
        /// </summary>
        public readonly DateTime TimeStamp;

        /// <summary>
        /// Constructor.
        /// </summary>
        public MsgTraceTimeData() : base()
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="traceno">The trace number (in file).</param>
        /// <param name="timestamp">The received timestamp (from GPS).</param>
        public MsgTraceTimeData(Actor sender, uint traceno, DateTime timestamp) : base(sender)
        {
            // The timestamp is stored exactly as received, with no time zone conversion.
            TraceNo = traceno;
            TimeStamp = timestamp;
        }
    }

    /// <summary>
    /// The trace time msg.
    /// </summary>
    public class MsgTimeGgaData : Message
    {
        /// <summary>
        /// The GPGAA strings read from the GPS/or test..
        /// </summary>
        public readonly string GgaStrings;

        /// <summary>
        /// The constructor.
        /// </summary>
        public MsgTimeGgaData() : base()
        {
        }

        /// <summary>
        /// The constructor.
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        /// <param name="ggaStrings">The GPGGA strings.</param>
        public MsgTimeGgaData(Actor sender, string ggaStrings) : base(sender)
        {
            // The GGA text is stored raw. Parsing is left to the receiver.
            GgaStrings = ggaStrings;
        }
    }
}
