/*
 * Maps five project fields to JSON keys spelled exactly like the property names in PascalCase,
 * where ProjectInfo uses camel-case keys for the same values. System.Text.Json attributes set
 * those keys.
 */
using RalroNex.Models.Enums;
using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace RalroNex.Models
{
    public class ProjectInfoV1
    {
        [JsonPropertyName("ProjectName")]
        public string ProjectName { get; set; }

        [JsonPropertyName("ProjectType")]
        public string ProjectType { get; set; }

        [JsonPropertyName("HorizontalLinespacing")]
        public float HorizontalLinespacing { get; set; }

        [JsonPropertyName("VerticalLinespacing")]
        public float VerticalLinespacing { get; set; }

        [JsonPropertyName("TemplateMarkerSetId")]
        public string TemplateMarkerSetId { get; set; }
    }
}
