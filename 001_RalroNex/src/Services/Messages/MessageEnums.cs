/*
 * Message enums; SEVERITY counts up from Fatal at 0 to Trace at 5.
 */
namespace RalroNex.Services.Messages
{
    public enum SEVERITY 
    {
        Fatal = 0, Error, Warn, Info, Debug, Trace
    };
    public enum TRIGTYPE { Wheel = 0, Time, Key};
    public enum REPAIRMODE { ON = 0, OFF, ONWITHDEBUG };
}
