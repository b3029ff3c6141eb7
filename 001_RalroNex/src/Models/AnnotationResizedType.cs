#nullable enable

namespace RalroNex.Models
{
    /// <summary>
    /// Resized doc types
    /// </summary>
    public enum AnnotationResizedType
    {
        /// <summary>
        /// Sizes of a resized annotation image. UNDEFINED is -1.
        /// </summary>
        UNDEFINED = -1,
        PREVIEW = 0,
        THUMBNAIL = 1
    }
}
