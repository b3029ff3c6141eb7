/*
 * Holds one thumbnail: its marker id, filename and image URL.
 */
namespace RalroNex.Models
{
    public class AnnotationThumbnail
    {
        public string MarkerId { get; set; }
        public string Filename { get; set; }
        public string ImageUrl { get; set; }
    }
}
