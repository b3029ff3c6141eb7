/*
 * Message keys for a stop request, its response and shutdown, with the Subsystem the message
 * concerns.
 */
namespace RalroNex.Messages
{
    public class MsgStopRalroNex
    {
        public static readonly string REQUEST = "MsgStopRalroNex_REQUEST";
        public static readonly string RESPONSE = "MsgStopRalroNex_RESPONSE";
        public static readonly string SHUTDOWN = "MsgStopRalroNex_SHUTDOWN";
        public Subsystem SubSystem;
    }
}
