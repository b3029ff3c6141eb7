#nullable enable
namespace RalroNex.Models.Enums
{
    /// <summary>
    /// Specifies the jurisdictions configured in TemplateMarkerSets.xml
    /// </summary>
    public enum TemplateMarkerSetType
    {
        /// <summary>
        /// Undefined template marker set
        /// </summary>
        Undefined = -1,
        /// <summary>
        /// Standard OBNEVAN (uk, us, canada) marker set
        /// </summary>       
        UK_US_Canada = 0,

        /// <summary>
        /// Australian marker set
        /// </summary>
        AU = 1,
    }
}
