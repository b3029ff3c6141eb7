using RalroNex.Services.Actors;

namespace RalroNex.Services.Messages
{
    /// <summary>
    /// Request init a data file.
    /// </summary>
    public class MsgInitDataFiles : Message
    {
        /// <summary>
        /// Ctor.
        /// </summary>
        public MsgInitDataFiles() : base()
        {
        }

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        public MsgInitDataFiles(Actor sender) : base(sender)
        {
        }
    }

    /// <summary>
    /// Response message when the data file is initialized.
    /// </summary>
    public class MsgDataFilesReady : Message
    {
        /// <summary>
        /// The basename used.
        /// </summary>
        public readonly string BaseName;

        /// <summary>
        /// Ctor.
        /// </summary>
        public MsgDataFilesReady() : base()
        {
        }

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        /// <param name="basename">Basename used.</param>
        public MsgDataFilesReady(Actor sender, string basename) : base(sender)
        {
            // The base name is readonly and null when the parameterless constructor was used.
            BaseName = basename;
        }
    }

    /// <summary>
    /// Message to open a .RD7file.
    /// </summary>
    public class MsgOpenRd7File : Message
    {
        /// <summary>
        /// Filename of file being opened.
        /// </summary>
        public readonly string FileName;

        /// <summary>
        /// Ctor.
        /// </summary>
        public MsgOpenRd7File() : base()
        {
        }

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        /// <param name="filename">Filename being opened.</param>
        public MsgOpenRd7File(Actor sender, string filename) : base(sender)
        {
            // The file name is stored without validation. Null or empty names reach the receiver
            // unchanged.
            FileName = filename;
        }
    }


    /// <summary>
    /// Message to write a trace to a .RD7Stream.
    /// </summary>
    public class MsgWriteRd7Trace : Message
    {
        /// <summary>
        /// Trace number used in audio comment sent to RD7 file.
        /// </summary>
        public readonly uint TraceNumber;

        /// <summary>
        /// .ctor.
        /// </summary>
        public MsgWriteRd7Trace()
            : base()
        {
        }

        /// <summary>
        /// .ctor.
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        /// <param name="tracenr">trace number used in comment.</param>
        public MsgWriteRd7Trace(Actor sender, uint tracenr)
            : base(sender)
        {
            // The trace number is unsigned, and it is only set through this constructor.
            TraceNumber = tracenr;
        }
    }

    /// <summary>
    /// Message to close a .RD7Stream.
    /// </summary>
    public class MsgCloseRd7File : Message
    {
        /// <summary>
        /// Ctor.
        /// </summary>
        public MsgCloseRd7File()
            : base()
        {
        }

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        public MsgCloseRd7File(Actor sender)
            : base(sender)
        {
        }
    }

    /// <summary>
    /// Message received when the RD7 file is closed.
    /// </summary>
    public class MsgRd7Closed : Message
    {
        /// <summary>
        /// Number of traces written.
        /// </summary>
        public readonly int NumberOfTraces;

        /// <summary>
        /// Ctor.
        /// </summary>
        public MsgRd7Closed() : base()
        {
        }

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        /// <param name="numberOfTraces">The number of traces written.</param>
        public MsgRd7Closed(Actor sender, int numberOfTraces) : base(sender)
        {
            // This is the trace count at close time, and it stays 0 for the parameterless
            // constructor.
            NumberOfTraces = numberOfTraces;
        }
    }
}
