namespace RalroNex.Models
{
    public enum TemplateMarkerSetType
    {
        /// <summary>
        /// -1
        /// </summary>
        Undefined = -1 ,

        /// <summary>
        /// 0
        /// </summary>
        UK_US_Canada = 0,

        /// <summary>
        /// 1
        /// </summary>
        AU = 1
    }
}
