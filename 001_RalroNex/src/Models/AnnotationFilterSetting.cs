/*
 * Pairs an annotation file type with a flag saying whether filtering on it is enabled.
 */
using RalroNex.Models.Enums;

namespace RalroNex.Models
{
    public class AnnotationFilterSetting
    {
        public AnnotationFileType FilterType { get; set; }
        public bool Enabled { get; set; }
    }
}
