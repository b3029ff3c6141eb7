/*
 * Message keys for asking whether the system is ready and for answering.
 */
namespace RalroNex.Messages
{
    public class MsgSystemReady
    {
        public static readonly string REQUEST = "MsgSystemReady_REQUEST";
        public static readonly string RESPONSE = "MsgSystemReady_RESPONSE";
    }
}
