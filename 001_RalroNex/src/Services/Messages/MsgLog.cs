using RalroNex.Services.Actors;

namespace RalroNex.Services.Messages
{
    /// <summary>
    /// Logging message.
    /// </summary>
    public class MsgLog : Message
    {
        /// <summary>
        /// Log message text.
        /// </summary>
        public string Message { get; private set; }

        /// <summary>
        /// Ctor.
        /// </summary>
        public MsgLog() : base()
        {
        }

        /// <summary>
        /// This overload does not pass a sender, so the implicit base() call leaves Sender null. It
        /// still receives an Id and Timestamp.
        /// </summary>
        public MsgLog(SEVERITY severity, string message)
        {
            // Message and Severity have private setters, so they are fixed once either constructor
            // returns.
            this.Message = message;
            Severity = severity;
        }

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        /// <param name="severity">The severity.</param>
        /// <param name="message">the message text.</param>
        public MsgLog(Actor sender, SEVERITY severity, string message) : base(sender)
        {
            // This sets the same fields as the sender-less overload. Only the sender differs.
            this.Message = message;
            Severity = severity;
        }

        /// <summary>
        /// Severity of log message.
        /// </summary>
        public SEVERITY Severity { get; private set; }
    }

    /// <summary>
    /// Start logging message.
    /// </summary>
    public class MsgLogStart : Message
    {
        /// <summary>
        /// Ctor.
        /// </summary>
        public MsgLogStart()
            : base()
        {
        }

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        public MsgLogStart(Actor sender) : base(sender)
        {
        }
    }

    /// <summary>
    /// Stop logging message.
    /// </summary>
    public class MsgLogStop : Message
    {
        /// <summary>
        /// Ctor.
        /// </summary>
        public MsgLogStop()
            : base()
        {
        }

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        public MsgLogStop(Actor sender) : base(sender)
        {
        }
    }

    /// <summary>
    /// Start log window feed.
    /// </summary>
    public class MsgStartLogWindowFeed : Message
    {
        /// <summary>
        /// Ctor.
        /// </summary>
        public MsgStartLogWindowFeed()
            : base()
        {
        }

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        public MsgStartLogWindowFeed(Actor sender) : base(sender)
        {
        }
    }

    /// <summary>
    /// Stop log window feed.
    /// </summary>
    public class MsgStopLogWindowFeed : Message
    {
        /// <summary>
        /// Ctor.
        /// </summary>
        public MsgStopLogWindowFeed()
            : base()
        {
        }

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        public MsgStopLogWindowFeed(Actor sender) : base(sender)
        {
        }
    }

    /// <summary>
    /// Refresh log window.
    /// </summary>
    public class MsgRefreshLogWindow : Message
    {
        /// <summary>
        /// Ctor.
        /// </summary>
        public MsgRefreshLogWindow()
            : base()
        {
        }

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        public MsgRefreshLogWindow(Actor sender) : base(sender)
        {
        }
    }

    /// <summary>
    /// Log entry to be added to log window.
    /// </summary>
    public class MsgLogWindowFeed : Message
    {
        /// <summary>
        /// Log entry.
        /// </summary>
        public MsgLog LogEntry;

        /// <summary>
        /// Ctor.
        /// </summary>
        public MsgLogWindowFeed()
            : base()
        {
        }

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        /// <param name="logentry">The log entry.</param>
        public MsgLogWindowFeed(Actor sender, MsgLog logentry) : base(sender)
        {
            // The log entry is referenced, not copied, so later changes to that MsgLog are visible
            // through this feed message.
            LogEntry = logentry;
        }
    }

    /// <summary>
    /// Clear LogWindow.
    /// </summary>
    public class MsgLogWindowPurge : Message
    {
        /// <summary>
        /// Ctor.
        /// </summary>
        public MsgLogWindowPurge()
            : base()
        {
        }

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        public MsgLogWindowPurge(Actor sender) : base(sender)
        {
        }
    }
}
