#nullable enable

namespace RalroNex.Models.Enums
{
    /// <summary>
    /// Mirror the Com in obnevan.win Profile.cs
    /// </summary>
    public enum FilterStackItemId
    {
        /// <summary>
        /// The position of each member sets its value, so keep this order.
        /// </summary>
        BackgroundRemoval,
        LinearGain,
        Contrast,
        AGC,
        DCFilter
    }
}
