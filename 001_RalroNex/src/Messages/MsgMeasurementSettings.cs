/*
 * Message payload carrying a new velocity, sent under the MsgMeasurementSettingChanged key when
 * measurement settings change.
 */
namespace RalroNex.Messages
{
    public class MsgMeasurementSettings
    {
        public float Velocity { get; }

        public MsgMeasurementSettings(float velocity)
        {
            Velocity = velocity;
        }
        public static readonly string MsgMeasurementSettingChanged = "MsgMeasurementSettings_MsgMeasurementSettingChanged";
    }
}
