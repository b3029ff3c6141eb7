#nullable enable

namespace RalroNex.Models.Enums
{
    public enum PositioningSettingType
    {
        /// <summary>
        /// Undefined is -1 and None is 0. They are separate states.
        /// </summary>
        Undefined = -1,
        None = 0,
        AntennaGnss = 1,        // Use A-scan's head GNSS module data
        ExernalGnss = 2,        // Use data from Bluetooth-connected handheld GNSS
        TotalStation = 3        // Use data from Bluetooth-connected Chainless Total station
    }
}
