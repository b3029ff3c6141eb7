#nullable enable

namespace RalroNex.Models
{
    /// <summary>
    /// Document type enumerate
    /// </summary>
    public enum AnnotationFileType
    {
        /// <summary>
        /// Undefined doc type
        /// </summary>
        UNDEFINED = -1,
        /// <summary>
        /// Screenshot
        /// </summary>
        SCREENSHOT = 0,
        /// <summary>
        /// Photo
        /// </summary>
        PHOTO = 1,
        /// <summary>
        /// Audio file (e.g. recorded voice)
        /// </summary>
        AUDIO = 2,
        /// <summary>
        /// Video (e.g. recording with the camera)
        /// </summary>
        VIDEO = 3,
        /// <summary>
        /// Annotation note (text box)
        /// </summary>
        NOTE = 4,
        /// <summary>
        /// Other annotation that must be resided in xml
        /// </summary>
        OTHER = 5
    }
}
