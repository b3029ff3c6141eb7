/*
 * JSON container for the wheel list, together with the current wheel file version string.
 */
using System.Text.Json.Serialization;

namespace RalroNex.Models
{
    public class WheelArray
    {
        public const string CURRENT_JSON_WHEELFILEVERSION = "1.1.0";
        [JsonPropertyNameAttribute("wheels")]
        public Wheel[] wheels { get; set; }
    }
}
