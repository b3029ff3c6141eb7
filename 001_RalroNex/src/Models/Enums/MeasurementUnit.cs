/*
 * Unit system; Metric is zero and therefore the default value.
 */
#nullable enable


namespace RalroNex.Models.Enums
{
    public enum MeasurementUnit
    {
        Metric,
        Imperial,
    }
}
