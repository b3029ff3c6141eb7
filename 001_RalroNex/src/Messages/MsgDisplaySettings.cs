/*
 * Holds the message key announcing that display settings have changed.
 */
namespace RalroNex.Messages
{
    public class MsgDisplaySettings
    {
        public static readonly string DisplaySettingChanged = "MsgDisplaySettings_DisplaySettingChanged";
    }
}
