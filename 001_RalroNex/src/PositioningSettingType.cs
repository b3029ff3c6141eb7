/*
 * Lists positioning sources, with minus one as Undefined and zero as None.
 */
namespace RalroNex
{
    public enum PositioningSettingType
    {
        Undefined = -1,
        None = 0,
        AntennaGnss = 1,
        TabletGnss = 2,
        ExernalGnss = 3,
        TotalStation = 4
    }
}
