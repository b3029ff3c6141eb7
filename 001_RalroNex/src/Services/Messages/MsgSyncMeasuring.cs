/*
 * Declares a message with no members of its own beyond a broadcast flag.
 */
using RalroNex.Services.Actors;

namespace RalroNex.Services.Messages
{
    public class MsgSyncMeasuring : Message
    {
        public override bool Broadcast => true;
        public MsgSyncMeasuring(Actor sender) : base(sender) { }
        /// <summary>
        /// Allows creation without passing a sender.
        /// </summary>
        public MsgSyncMeasuring() { }
    }
}
