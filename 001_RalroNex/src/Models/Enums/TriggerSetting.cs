/*
 * Trigger choices; Undefined is -1, so Time, Distance and Manual are 0, 1 and 2.
 */
namespace RalroNex.Models.Enums
{
    public enum TriggerSetting
    {
        Undefined = -1,
        Time,
        Distance,
        Manual,
    }
}
