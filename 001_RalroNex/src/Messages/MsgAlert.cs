/*
 * Message payload carrying alert text, with LONG and SHORT string values kept alongside it.
 */
namespace RalroNex.Messages
{
    public class MsgAlert
    {
        public string Message { get; }
        public static string LONG  = "LONG";
        public static string SHORT = "SHORT";

        public MsgAlert(string message)
        {
            Message = message;
        }
    }
}
