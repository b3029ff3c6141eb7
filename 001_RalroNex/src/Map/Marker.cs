/*
 * Describes one map marker: its profile and project, position, shape and colour, surface flag, and
 * the count and file type of its annotations.
 */
using RalroNex.Models;

namespace RalroNex.Map
{
    public class Marker
    {
        public string MarkerId { get; set; }
        public string ProfileId { get; set; }
        public string ProjectName { get; set; }
        public GpsPoint Position { get; set; }
        public string Shape { get; set; }
        public string Color { get; set; }
        public bool IsSurface { get; set; }
        public int AnnotationCount { get; set; }
        public string AnnotationFileType { get; set; }

    }
}
