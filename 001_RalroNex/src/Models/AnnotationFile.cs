/*
 * Describes an annotation file (a note, photo, screenshot, audio or video) attached to a trace or
 * marker of a profile, and its JSON shape. The filename carries the data: profile name, trace
 * number, marker id, timestamp and a three-letter type code. GetAnnotationFilepath builds such a
 * name and GetAnnotationFileFromPath splits one back into an instance, giving null when parsing
 * fails. The type is kept as the enum name in Filetype. The static switch helpers map between the
 * enum, the short codes and file extensions.
 */
using System;
using System.Text.Json.Serialization;
using RalroNex.Utils;

namespace RalroNex.Models
{
    /////////////////////////////////////////////////////////////////////////////////////////////////////////
    public class AnnotationFile
    //Representation of an Annotation file: Text/Note, Image, Audio, Video
    /////////////////////////////////////////////////////////////////////////////////////////////////////////
    {
        /// <summary>
        /// Properties marked JsonIgnore are left out of the JSON. They are filled from the parsed
        /// filename instead.
        /// </summary>
        [JsonIgnore]
        public int TraceNumber { get; set; }         // store trace number - used for getting Annotations for Trace
        [JsonIgnore]
        public string MarkerId { get; set; }         // store marker ID
        [JsonIgnore]
        public string ProfileName { get; set; }    // eg 'p_r_002'
        [JsonPropertyName("fileName")]
        public string Filename { get; set; }
        [JsonPropertyName("fileType")]
        public string Filetype { get; set; }         // AnnotationFileType (could be also be determined from filename),
        [JsonIgnore]
        public DateTime ModifiedDate { get; set; }
        /// <summary>
        /// Modified is the serialised text form of the date; ModifiedDate is the DateTime behind it
        /// and is not serialised.
        /// </summary>
        [JsonPropertyName("modified")]
        public string Modified { get; set; }

        /// <summary>
        ///     create default empty instance of Annotation
        /// </summary>
        public AnnotationFile()
        {
            // An empty MarkerId makes IsMarker false by default. An empty ProfileName keeps
            // GetProfileNumber from calling StartsWith on null.
            TraceNumber = 0;
            MarkerId = string.Empty;
            ProfileName = "";
        }

        /// <summary>
        /// get Annotation Type
        /// </summary>
        /// <returns>AnnotationFileType</returns>
        public AnnotationFileType GetAnnotationFileType()
        {
            // get File Type
            if (!Enum.TryParse(Filetype, out AnnotationFileType type))
            {
                // Filetype should hold an enum name, as written by GetAnnotationFileFromPath with
                // fileType.ToString(). Anything TryParse rejects, including null, becomes
                // UNDEFINED.
                type = AnnotationFileType.UNDEFINED;
            }
            return type;
        }
        /// <summary>
        /// get Profile number from Profilename
        /// </summary>
        /// <returns></returns>
        public string GetProfileNumber()
        {
            // Replace removes every "p_r_", so "p_r_002" gives "002". A name without the prefix is
            // returned unchanged.
            if (ProfileName.StartsWith("p_r_"))
            {
                return ProfileName.Replace ("p_r_", "");
            }
            else
            {
                return ProfileName;
            }
        }
        /// <summary>
        /// check if is Marker
        /// </summary>
        /// <returns>true if marker</returns>
        public bool IsMarker()
        {
            if (MarkerId != string.Empty)
                return true;
            return false;
        }
        /// <summary>
        /// get wildcard search string for Trace
        /// </summary>
        /// <returns>string</returns>
        public static string GetWildcardFileFormat()
        {
            // eg p_req021_00001234_0-3-2_abc1234_jpg_pho.csv            
            return "p_*_*_*_*_*.*";
        }        
        /// <summary>
        ///     generate path for Annotation File
        /// </summary>
        /// <returns>string</returns>
        public static string GetAnnotationFilepath(string projectPath, string profileName, int traceNumber, string markerId, AnnotationFileType annotationsFileType)
        {
            // eg p_r_002_00001234_#p32_20180806-082208_vid.mp4

            // "p_prof-name_nnnn4567_markPP_20180806-082208_xxx.xxx";
            string timestamp = DateTimeUtilities.ToFileFormatString(DateTime.UtcNow);
            // The trace number is zero-padded to ten digits, so 1234 becomes "0000001234".
            string traceString = traceNumber.ToString("0000000000");
            string markerString = markerId != string.Empty ? markerId : "";
            // The short code and extension are joined with no separator, so VIDEO ends in
            // "_vid.mp4". Once the extension is stripped, the type code is the last underscore
            // token.
            var filename = profileName + '_' + traceString + '_' + markerString + '_' + timestamp + '_' + GetAnnotationsFileShort(annotationsFileType) + GetAnnotationsFileExtension(annotationsFileType);
            // The directory and filename are joined with "/" whatever the platform.
            var path = projectPath + "/" + filename;
            return path;
        }
        /// <summary>
        ///     instantiate an Annotation from a path
        /// </summary>
        /// <param name="annotationFilePath"></param>
        /// <returns>Annotation</returns>
        public static AnnotationFile GetAnnotationFileFromPath(string annotationFilePath)
        {
            AnnotationFile annotation = null;
            // Any exception while parsing is caught, such as too few tokens, a non-numeric trace
            // or an unreadable date. The method then returns null, so callers must check for it.
            try
            {
                var filename = System.IO.Path.GetFileNameWithoutExtension(annotationFilePath);
                // Expected tokens are: 0 to 2 the profile name, 3 the trace, 4 the marker, 5 and 6
                // the date and time, 7 the type code. The profile name must therefore contain
                // exactly two underscores, as in "p_r_002".
                string[] tokens = filename.Split('_');

                var profileName = tokens[0] + '_' + tokens[1] + '_' + tokens[2];
                var traceNumber = Convert.ToInt32(tokens[3]);
                var markerId = tokens[4];
                var dateString = tokens[5];
                var timeString = tokens[6];
                var typeString = tokens[7];
                // The date and time tokens are rejoined with "_" before FromFileFormatString reads
                // them.
                DateTime fileDateTime = DateTimeUtilities.FromFileFormatString(dateString + "_" + timeString);
                // An unknown type code yields UNDEFINED rather than a failure.
                AnnotationFileType fileType = GetAnnotationsFileTypeFromShort(typeString);
                annotation = new AnnotationFile()
                {
                    TraceNumber = traceNumber,
                    MarkerId = markerId,
                    ProfileName = profileName,
                    Filename = System.IO.Path.GetFileName(annotationFilePath),
                    Filetype = fileType.ToString(),
                    ModifiedDate= fileDateTime,
                    Modified = DateTimeUtilities.ToViewFormat(fileDateTime)
                };
            }
            catch (Exception)
            {
                annotation = null;
            }

            return annotation;
        }
        /// <summary>
        /// convert filetype short to a typed value
        /// </summary>
        /// <param name="annotationFileTypeShort">short type indicator</param>
        /// <returns>AnnotationFileType</returns>
        public static AnnotationFileType GetAnnotationsFileTypeFromShort(string annotationFileTypeShort)
        {
            // Matching is case-sensitive. Any unknown code, including "PHO", gives UNDEFINED.
            switch (annotationFileTypeShort)
            {
                case "aud":
                    return AnnotationFileType.AUDIO;
                case "pho":
                    return AnnotationFileType.PHOTO;
                case "scr":
                    return AnnotationFileType.SCREENSHOT;
                case "vid":
                    return AnnotationFileType.VIDEO;
                case "not":
                    return AnnotationFileType.NOTE;
                case "oth":
                    return AnnotationFileType.OTHER;
                default:
                    return AnnotationFileType.UNDEFINED;
            };
        }
        /// <summary>
        /// get short String signifying Annotation file type
        /// </summary>
        /// <param name="annotationFileType">AnnotationType</param>
        /// <returns>string</returns>
        public static string GetAnnotationsFileShort(AnnotationFileType annotationFileType)
        {
            // This is the inverse of GetAnnotationsFileTypeFromShort for the six named types.
            switch (annotationFileType)
            {

                case AnnotationFileType.AUDIO:
                    return "aud";
                case AnnotationFileType.PHOTO:
                    return "pho";
                case AnnotationFileType.SCREENSHOT:
                    return "scr";
                case AnnotationFileType.VIDEO:
                    return "vid";
                case AnnotationFileType.NOTE:
                    return "not";
                case AnnotationFileType.OTHER:
                    return "oth";
                default:
                    return ".bin";
            }
        }
        /// <summary>
        /// get the extension to use for Annotation File 
        /// </summary>
        /// <param name="annotationFileType">AnnotationFileType</param>
        /// <returns>string</returns>
        public static string GetAnnotationsFileExtension(AnnotationFileType annotationFileType)
        {
            // OTHER and UNDEFINED have no case of their own, so both fall to ".bin".
            switch (annotationFileType)
            {                
                case AnnotationFileType.AUDIO:
                    return ".wav";
                case AnnotationFileType.PHOTO:
                    return ".png";
                case AnnotationFileType.SCREENSHOT:
                    return ".png";
                case AnnotationFileType.VIDEO:
                    return ".mp4";
                case AnnotationFileType.NOTE:
                    return ".text";
                default:
                    return ".bin";
            }
        }
        /// <summary>
        /// Builds a new instance with each field copied. With UpdateModified set, both dates take
        /// the current UTC time, and Modified is written with ToUtcString.
        /// </summary>
        public static AnnotationFile CopyAnnotationFile(AnnotationFile source, bool UpdateModified = false)
        {
            AnnotationFile copy = new AnnotationFile();
            copy.TraceNumber = source.TraceNumber;
            copy.MarkerId = source.MarkerId;
            copy.ProfileName = source.ProfileName;

            copy.Filename = source.Filename;
            copy.Filetype = source.Filetype;
            if (UpdateModified)
            {
                copy.ModifiedDate = DateTime.UtcNow;
                copy.Modified = DateTimeUtilities.ToUtcString(DateTime.UtcNow);
            }
            else
            {
                copy.ModifiedDate = source.ModifiedDate;
                copy.Modified = source.Modified;
            }

            return copy;
        }
    }
}
