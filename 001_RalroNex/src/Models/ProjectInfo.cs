/*
 * Describes a project as its JSON info file stores it, plus values kept only at runtime, and a
 * flat summary class used for display. System.Text.Json attributes choose which properties
 * serialize and under which camel-case keys. The project type is stored as a string and mapped
 * back to the enum by comparing it with enum names.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text.Json.Serialization;
using Xamarin.Essentials;

namespace RalroNex.Models
{
    public class ProjectInfo
    {
        public const string CURRENT_JSON_PROJECT_INFO_FILE_VERSION = "1.0.0";

        /// <summary>
        /// These five JsonIgnore properties are neither written to nor read from the JSON by
        /// System.Text.Json.
        /// </summary>
        [JsonIgnore]
        public string ProjectFolderPath { get; set; }

        [JsonIgnore] 
        public List<ProfileInfo> Profiles { get; set; }

        [JsonIgnore]
        public CoordinateReference CoordinateReference { get; set; }

        [JsonIgnore]
        public long Size { get; set; }

        [JsonIgnore]
        public int ProfileCount { get; set; }

        [JsonPropertyName("version")]
        public string Version { get; set; }

        [JsonPropertyName("projectId")]
        public string ProjectId { get; set; }
        [JsonPropertyName("projectName")]
        public string ProjectName { get; set; }

        [JsonPropertyName("projectType")]
        public string ProjectType { get; set; }

        [JsonPropertyName("horizontalLinespacing")]
        public float HorizontalLinespacing { get; set; }

        [JsonPropertyName("verticalLinespacing")]
        public float VerticalLinespacing { get; set; }

        [JsonPropertyName("templateMarkerSetId")]
        public string TemplateMarkerSetId { get; set; }

        [JsonPropertyName("lastSurfaceMarkerId")]
        public int LastSurfaceMarkerId { get; set; }

        [JsonPropertyName("lastObjectMarkerId")]
        public int LastObjectMarkerId { get; set; }

        [JsonPropertyName("annotationFiles")]
        public AnnotationFile[] AnnotationFiles { get; set; }

        [JsonPropertyName("latitude")]
        public string Latitude { get; set; }

        [JsonPropertyName("longitude")]
        public string Longitude { get; set; }

        [JsonPropertyName("geocode")]
        public string Geocode { get; set; }

        [JsonPropertyName("created")] 
        public string Created { get; set; }

        [JsonPropertyName("modified")] 
        public string Modified { get; set; }

        public ProjectInfo Copy()
        {
            // This copy is shallow, so Profiles, CoordinateReference and AnnotationFiles are
            // shared with the original.
            return (ProjectInfo) MemberwiseClone();
        }

        public Enums.ProjectType GetProjectType()
        {
            // The comparison is ordinal and case-sensitive: "Project3D" maps to Project3D, but
            // "project3d" or a null ProjectType falls through to Undefined.
            if (ProjectType == Enums.ProjectType.Project2D.ToString())
            {
                return Enums.ProjectType.Project2D;
            }

            if (ProjectType == Enums.ProjectType.Project3D.ToString())
            {
                return Enums.ProjectType.Project3D;
            }

            return Enums.ProjectType.Undefined;
        }
    }

    public class ProjectInfoThumbnail
    {
        /// <summary>
        /// Nearly every value is a string here, even line spacings and profile count, unlike
        /// ProjectInfo's numeric fields. Only Size stays a long.
        /// </summary>
        public string 	ProjectFolderPath		{get;set;}
		public string 	ProjectName				{get;set;}
		public string 	FileName				{get;set;}
		public string 	ProjectType				{get;set;}
		public string 	ProjectId				{get;set;}
		public string 	TemplateMarkerSet 		{get;set;}
		public string 	HorizontalLineSpacing	{get;set;}
		public string 	VerticalLineSpacing		{get;set;}
		public string 	Geocode					{get;set;}
		public long 	Size					{get;set;}
		public string 	Created					{get;set;}
		public string 	Modified				{get;set;}
		public string 	ProfileCount			{get;set;}
		public string 	ImageUrl				{get;set;}

		/// <summary>
		/// Two free label and value pairs sit beside the fixed fields.
		/// </summary>
		public string 	Option1Label			{get;set;}
		public string 	Option1					{get;set;}
		public string 	Option2Label			{get;set;}
		public string 	Option2					{get;set;}

		public ProjectInfoThumbnail Copy()
        {
			// Every field is a string or a long, so this shallow copy can be changed without
			// affecting the original.
			return (ProjectInfoThumbnail)MemberwiseClone();
        }
    }
}
