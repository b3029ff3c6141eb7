/*
 * Undefined is -1, so default(MarkerTemplateType), which is zero, means UK_US_Canada.
 */
#nullable enable

namespace RalroNex.Models.Enums
{
    public enum MarkerTemplateType
    {
        Undefined = -1,
        UK_US_Canada = 0,
        AU = 1,
    }
}
