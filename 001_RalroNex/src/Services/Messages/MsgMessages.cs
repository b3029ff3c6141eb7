using RalroNex.Services.Actors;
using System;

namespace RalroNex.Services.Messages
{
    /// <summary>
    /// Editor focus message.
    /// </summary>
    public class MsgEditorFocus
    {
        /// <summary>
        /// Editor focus message id.
        /// </summary>
        public const string MSG_EDITOR_FOCUS_MESSAGE = "MsgEditorFocus";

        /// <summary>
        /// Gets or sets a value indicating whether editor has focus.
        /// </summary>
        public Boolean Focus { get; set; }

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="focus"></param>
        public MsgEditorFocus(Boolean focus)
        {
            // This class does not derive from Message, so it carries no Id, Timestamp or Sender.
            // The string constant serves as its key.
            Focus = focus;
        }
    }

    /// <summary>
    /// Error message.
    /// </summary>
    public class MsgError : Message
    {
        /// <summary>
        /// This holds the message that led to the error, or null when the text overload is not
        /// used.
        /// </summary>
        public readonly Message Indata;

        /// <summary>
        /// Broad cast this to all actors.
        /// </summary>
        public override bool Broadcast
        {
            get
            {
                // Errors are broadcast so every actor sees them.
                return true;
            }
        }
        public readonly string ErrorMessage = "";

        /// <summary>
        /// Ctor.
        /// </summary>
        public MsgError()
            : base()
        {
        }

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        public MsgError(Actor sender) : base(sender)
        {
        }

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        /// <param name="text">The error text.</param>
        public MsgError(Actor sender, Message indata, string text) : this(sender)
        {
            // This overload chains to the sender constructor, so Id, Timestamp and Sender are set
            // before these fields.
            ErrorMessage = text;
            Indata = indata;
        }
    }

    /// <summary>
    /// This is a request with no payload, and it is delivered point to point by default.
    /// </summary>
    public class MsgIsMobileHotspotActivated : Message
    {
        public MsgIsMobileHotspotActivated()
        {
        }
        /// <summary>
        /// The parameter is the sender actor, passed on to the base constructor.
        /// </summary>
        public MsgIsMobileHotspotActivated(Actor sender) : base(sender)
        {

        }
    }

    public class MsgMobileHotspotActivated : Message
    {
        public override bool Broadcast
        {
            get
            {
                // The hotspot state reply is broadcast to all actors.
                return true;
            }
        }
        /// <summary>
        /// Activated is a writable field, unlike most payloads here, and it defaults to false.
        /// </summary>
        public bool Activated;

        public MsgMobileHotspotActivated()
        {
        }

        public MsgMobileHotspotActivated(Actor sender, bool activated) :
            base(sender)
        {
            // This is the only place a constructor sets Activated.
            Activated = activated;
        }
    }

    /// <summary>
    /// Ok message.
    /// </summary>
    public class MsgOk : Message
    {
        /// <summary>
        /// Id of the message replied to.
        /// </summary>
        public readonly ulong ReplyId;

        /// <summary>
        /// Ctor.
        /// </summary>
        public MsgOk()
            : base()
        {
        }

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        public MsgOk(Actor sender, ulong replyid)
            : base(sender)
        {
            // ReplyId is the Id of the message being acknowledged. It stays 0 when the
            // parameterless constructor is used.
            ReplyId = replyid;
        }
    }
}
