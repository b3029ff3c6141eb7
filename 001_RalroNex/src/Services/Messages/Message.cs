using RalroNex.Services.Actors;
using System;

namespace RalroNex.Services.Messages
{
    /// <summary>
    /// Base message.
    /// </summary>
    public abstract class Message
    {
        /// <summary>
        /// Id of message.
        /// </summary>
        public readonly ulong Id;

        /// <summary>
        /// Sets the sender of the message.
        /// </summary>
        public Actor Sender { get; set; }

        /// <summary>
        /// Gets a value indicating whether to broadcast message to all actors.
        /// </summary>
        public virtual bool Broadcast
        {
            // Point-to-point delivery is the default. Subclasses override this to return true when
            // every actor must receive the message.
            get
            {
                // This is false for every message type that does not override it.
                return false;
            }
        }

        /// <summary>
        /// Timestamp of message.
        /// </summary>
        public readonly DateTime Timestamp;

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="sender">The sender actor.</param>
        public Message(Actor sender) : this()
        {
            // The chained this() call runs first, so Id and Timestamp are set before the sender is
            // assigned.
            Sender = sender;
        }

        /// <summary>
        /// Ctor.
        /// </summary>
        public Message()
        {
            // Every message gets a fresh Id from the actor system, including those built with the
            // parameterless constructor. MsgOk.ReplyId refers to these Ids.
            Id = ActorSystem.NewMessageId();
            // The timestamp uses local time, not UTC.
            Timestamp = DateTime.Now;
        }
    }
}
