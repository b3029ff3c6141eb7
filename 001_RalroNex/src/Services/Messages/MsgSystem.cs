using RalroNex.Services.Actors;

namespace RalroNex.Services.Messages
{
    /// <summary>
    /// System started message.
    /// </summary>
    public class MsgSystemStarted : Message
    {
        /// <summary>
        /// Broad cast this to all actors.
        /// </summary>
        public override bool Broadcast
        {
            get
            {
                // The system-started notice reaches every actor.
                return true;
            }
        }

        /// <summary>
        /// .ctor.
        /// </summary>
        public MsgSystemStarted()
            : base()
        {
        }

        /// <summary>
        /// .ctor.
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        public MsgSystemStarted(Actor sender)
            : base(sender)
        {
        }
    }

    /// <summary>
    /// Warning message.
    /// </summary>
    public class MsgWarning : Message
    {
        /// <summary>
        /// Warning enum.
        /// </summary>
        public enum WARNING
        {
            /// <summary>
            /// Measure already in progress.
            /// </summary>
            MEASUREMENT_IN_PROGRESS
        }

        /// <summary>
        /// The warning.
        /// </summary>
        public readonly WARNING Warning;

        /// <summary>
        /// .ctor.
        /// </summary>
        public MsgWarning()
            : base()
        {
        }

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        /// <param name="warning">The warning message.</param>
        public MsgWarning(Actor sender, WARNING warning) :
            base(sender)
        {
            // The warning is readonly, and it defaults to the first enum member when the
            // parameterless constructor is used.
            Warning = warning;
        }
    }

    /// <summary>
    /// The flagg to stop things (allways broadcasted).
    /// </summary>
    public class PoisonPill : Message
    {
        /// <summary>
        /// Broad cast this to all actors.
        /// </summary>
        public override bool Broadcast
        {
            // The poison pill always broadcasts, as the class summary says, so one instance
            // reaches every actor.
            get
            {
                // Because this is a constant, the stop signal can never be sent to a single actor
                // only.
                return true;
            }
        }

        /// <summary>
        /// Ctor.
        /// </summary>
        public PoisonPill()
            : base()
        {
        }

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        public PoisonPill(Actor sender)
            : base(sender)
        {
        }
    }
}
