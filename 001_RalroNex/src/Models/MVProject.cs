/*
 * Plain property bags that describe JSON payloads for projects, the project-creation result and
 * its error reply, per-user quota figures, project marker types and project markers. None of the
 * types has logic or attributes, so each property name is spelled exactly as the JSON key it binds
 * to, in lower camel case. Marker data comes in two shapes: ProjectMarkerUpload, with string ids
 * and a string modified value, and ProjectMarker, with integer ids and DateTime stamps.
 */
using RalroNex.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace RalroNex.Models
{
    public class MVProjects
    {
        //types listedd because of JSON string
        public string projectId { get; set; }
        public string projectName { get; set; }
        public DateTime measureDate { get; set; }
        public string measureLocation { get; set; }
        public DateTime modified { get; set; }
        public DateTime created { get; set; }

        /// <summary>
        /// The element type is object, so callers must check each item's runtime type before using
        /// it.
        /// </summary>
        public List<object> previewImages { get; set; }

    }

    public class NewMVProject
    {
        //types listedd because of JSON string
        public string projectId { get; set; }
        public string projectName { get; set; }

    }

    public class CreateProjectErrorCode
    {
        public string errorCode { get; set; }
        public string errorMessage { get; set; }

    }
    /// <summary>
    /// Each quota is a pair of fields: a limit and the matching current usage, for storage, project
    /// count and file count.
    /// </summary>
    public class PridaVexUserLimits
    {
        //types listedd because of JSON string
        public string userId { get; set; }
        public bool acceptedTerms { get; set; }
        public string templateMarkerSetId { get; set; }
        public bool metricSystem { get; set; }
        public int fileStorageLimitMB { get; set; }
        public int fileStorageUsageMB { get; set; }
        public int nrProjectsLimit { get; set; }
        public int nrProjectsUsage { get; set; }
        public int nrFilesLimit { get; set; }
        public int nrFilesUsage { get; set; }
        public DateTime created { get; set; }
        public DateTime modified { get; set; }


    }
    public class ProjectMarkerType
    {
        public string projectMarkerTypeId { get; set; }
        public string projectId { get; set; }
        public string hexColor { get; set; }
        public string colorName { get; set; }
        public int opacity { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public DateTime created { get; set; }
        public DateTime modified { get; set; }

    }
    public class ProjectMarkerUpload
    {
        public string originalMarkerId { get; set; }
        public string originalProfileId { get; set; }
        public int markerShapeTypeId { get; set; }
        public string profileId { get; set; }
        public string profileName { get; set; }
        public string projectMarkerTypeId { get; set; }
        public int sample { get; set; }
        public int size { get; set; }
        public string origin { get; set; }
        public int trace { get; set; }
        public string name { get; set; }
        public string annotation { get; set; }
        /// <summary>
        /// Attached annotation files are plain strings here, not the AnnotationFile objects that
        /// Marker uses.
        /// </summary>
        public string[] annotationFiles { get; set; }
        public string modified { get; set; }
    }

    public class ProjectMarker
    {
        public int markerId { get; set; }
        /// <summary>
        /// Both ids are integers here, whereas MVProjects and ProjectMarkerType hold projectId as a
        /// string.
        /// </summary>
        public int projectId { get; set; }
        public string objectId { get; set; }
        public int markerShapeTypeId { get; set; }
        public string profileName { get; set; }
        public string projectMarkerTypeId { get; set; }
        public int sample { get; set; }
        public int size { get; set; }
        public int trace { get; set; }
        public string origin { get; set; }
        public DateTime created { get; set; }
        public DateTime modified { get; set; }
    }
}
