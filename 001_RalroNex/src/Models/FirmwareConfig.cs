/*
 * Forms the JSON root of a firmware configuration: file version, name, creation date and the
 * Firmware entries.
 */
using System.Text.Json.Serialization;

namespace RalroNex.Models
{
    public class FirmwareConfig
    {
        public const string CURRENT_FILEVERSION = "1";

        [JsonPropertyName("version")]
        public string Version { get; set; }
        [JsonPropertyName("name")]
        public string Name { get; set; }
        [JsonPropertyName("createDate")]
        public string CreateDate { get; set; }
        /// <summary>
        /// Both System.Text.Json and Newtonsoft attributes map this array to "firmware", so either
        /// serializer reads it.
        /// </summary>
        [JsonPropertyName("firmware")]
        [Newtonsoft.Json.JsonProperty("firmware")]
        public Firmware[] Firmwares { get; set; }
    }
}
