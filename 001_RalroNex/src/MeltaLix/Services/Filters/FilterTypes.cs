/*
 * Lists five filter kinds as enum members numbered zero to four.
 */
namespace MeltaLix.Services.Filters
{
    public enum FilterTypes
    {
        BandPassFilter,
        BackgroundRemoval,
        Contrast,
        ExponentialGain,
        LinearGain
    }
}
