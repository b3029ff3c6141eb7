/*
 * Holds one marker, placed by trace and sample, and the JSON marker-file container that carries
 * many of them. Marker exposes its shape and origin as strings backed by enums and clamps its size
 * to a fixed range. Its string ids read back as never null. MarkerArray.ParseMarkerJsonFile reads
 * the version field first. It then either takes the current layout directly or reads the
 * MarkerArrayV1 layout and converts each MarkerV1 through the second CopyMarker overload. Both
 * paths may replace the caller's template marker set, through the ref parameter, with the set the
 * file names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using RalroNex.Models.Enums;
using RalroNex.Services.Utils;
using RalroNex.Utils;

namespace RalroNex.Models
{
    public class Marker
    {
        // Marker Variables
        private MarkerShapeType _markerShape;
        /// <summary>
        /// These enum fields back MarkerShape and MarkerOrigin; a new Marker starts with each
        /// enum's default value until a parsable string is assigned.
        /// </summary>
        private MarkerOriginType _markerOrigin;

        private string _mrkFileId;
        private string _id;
        private string _annotation;
        private Int32 _size;

        [JsonIgnore] public bool HasAnnotation { get; set; } = false; //Used to show warning symbol

        #region Json properties
        [JsonPropertyName( "objectId" )] public string ObjectId { get; set; }
        [JsonPropertyName( "trace" )] public Int32 Trace { get; set; }
        [JsonPropertyName( "sample" )] public Int32 Sample { get; set; } 
        
        [JsonPropertyName( "mrkFileId" )]
        public string MrkFileId
        {
            get {
                // A null value reads back as an empty string, so JSON output and comparisons never
                // see null; Id and Annotation follow the same rule.
                return !(_mrkFileId is null) ? _mrkFileId : "";
            }
            set { _mrkFileId = value; }
        }
        [JsonPropertyName( "id" )]
        public string Id
        {
            get
            {
                return ! ( _id is null ) ? _id : "";
            }
            set { _id = value; }
        }
        [JsonPropertyName( "annotation" )]
        public string Annotation
        {
            get
            {
                return !( _annotation is null ) ? _annotation : "";
            }
            set { _annotation = value; }
        }

        [JsonPropertyName( "size" )]
        public Int32 Size
        {
            get
            {
                return _size;
            }
            set
            {
                // Values at or below MIN_MARKERSIZE become MIN_MARKERSIZE, and values at or above
                // MAX_MARKERSIZE become MAX_MARKERSIZE, so every assigned size lies inside that
                // range.
                if (value <= Constants.MIN_MARKERSIZE) _size = Constants.MIN_MARKERSIZE;
                else if (value >= Constants.MAX_MARKERSIZE) _size = Constants.MAX_MARKERSIZE;
                else _size = value;
            }
        }

        [JsonPropertyName( "markerShape" )]
        public string MarkerShape
        {
            get { return _markerShape.ToString(); }
            set
            {
                try {
                    // Enum.TryParse with this overload is case-sensitive; a null or unmatched
                    // string leaves the previous shape in place instead of failing.
                    if (Enum.TryParse(value, out MarkerShapeType test))
                        _markerShape = test;
                }
                catch { }
            }
        }
        [JsonPropertyName( "markerOrigin" )]
        public string MarkerOrigin
        {
            get { return _markerOrigin.ToString(); }
            set {
                try {
                    // This uses the same lenient parse as MarkerShape, so an unknown origin keeps
                    // the old value, and that value drives the Is...Marker checks below.
                    if (Enum.TryParse(value, out MarkerOriginType test))
                        _markerOrigin = test;
                }
                catch { }
            }
        }

        [JsonPropertyName("templateMarkerTypeId")] public string TemplateMarkerTypeId { get; set; }
        [JsonPropertyName( "color" )] public string Color { get; set; }
        [JsonPropertyName("templateMarkerName")] public string TemplateMarkerName { get; set; }
        [JsonPropertyName( "annotationFiles" )] public AnnotationFile[] AnnotationFiles { get; set; } = new AnnotationFile[0];
        [JsonIgnore] public DateTime CreateDate { get; set; }
        [JsonPropertyName("modified")] public string Modified { get; set; }
        #endregion

        /// <summary>
        /// Returns true if origin of the marker is the surface, else False
        /// </summary>
        public bool IsSurfaceMarker()
        {
            // Origins are compared as enum names, so at most one of these three checks is true,
            // and any other origin makes all of them false.
            return MarkerOrigin == MarkerOriginType.SURFACE.ToString();
        }
        public bool IsObjectMarker()
        {
            return MarkerOrigin == MarkerOriginType.MARKERFILE_USER_OBJECT.ToString();
        }
        public bool IsAiMarker()
        {
            return MarkerOrigin == MarkerOriginType.AI.ToString();
        }

        /// <summary>
        /// Deep copy of an Marker
        /// </summary>
        public static Marker CopyMarker(Marker marker, Boolean UpdateModified=true){
            // Every value goes through its property setter, so size is clamped again and shape and
            // origin are parsed again from their names; TemplateMarkerName must be non-null
            // because it is upper-cased here.
            var newMarker = new Marker {
                ObjectId = marker.ObjectId,
                TemplateMarkerTypeId = marker.TemplateMarkerTypeId,
                Color = marker.Color,
                TemplateMarkerName = marker.TemplateMarkerName.ToUpper(),
                Trace = marker.Trace,
                Sample = marker.Sample,
                Size = marker.Size,
                MarkerShape = marker.MarkerShape,
                MarkerOrigin = marker.MarkerOrigin,
                Id = marker.Id,
                MrkFileId = marker.MrkFileId,
                Annotation = marker.Annotation,
            };
            // ToArray materializes the lazy Select, so the new marker holds its own array of
            // copied annotation files.
            var anFiles = marker.AnnotationFiles.Select( file => AnnotationFile.CopyAnnotationFile( file, false ) );
            newMarker.AnnotationFiles = anFiles.ToArray();
            // With UpdateModified true, the copy is stamped with the current UTC time; with false,
            // it keeps the source's Modified string. CreateDate and HasAnnotation are not copied.
            newMarker.Modified = UpdateModified ?DateTimeUtilities.ToUtcString( DateTime.UtcNow ) : marker.Modified;
            return newMarker;
        }
        /// <summary>
        /// Deep copy of an MarkerV1 into a newer marker
        /// </summary>
        /// <returns>The marker.</returns>
        /// <param name="marker">Marker.</param>
        public static Marker CopyMarker(MarkerV1 marker, TemplateMarkerType defaultTemplateMarkerType)
        {
            // A converted V1 marker always gets a fresh GUID as its ObjectId, while Id, MrkFileId
            // and Annotation carry over unchanged.
            var newMarker = new Marker();
            newMarker.ObjectId = Guid.NewGuid().ToString();
            newMarker.Trace = marker.Trace;
            newMarker.Sample = marker.Sample;
            newMarker.Size = marker.Size;
            // An origin name that does not parse as MarkerOriginTypeV1 is treated as an object
            // marker.
            if (!Enum.TryParse(marker.MarkerOrigin, out MarkerOriginTypeV1 result)) result = MarkerOriginTypeV1.ObjectMarker;
            switch (result)
            {
                case MarkerOriginTypeV1.SurfaceMarker:
                    newMarker.MarkerOrigin = MarkerOriginType.SURFACE.ToString();
                    // Surface markers have no template type, so a fixed placeholder id, color and
                    // name are written instead, and the shape is forced to triangle.
                    newMarker.TemplateMarkerTypeId = Guid.Empty.ToString();
                    newMarker.Color = "#00000000";
                    newMarker.TemplateMarkerName = "NOTAPPLICABLE";
                    newMarker.MarkerShape = MarkerShapeType.TRIANGLE.ToString();
                    break;
                case MarkerOriginTypeV1.ObjectMarker:
                    newMarker.MarkerOrigin = MarkerOriginType.MARKERFILE_USER_OBJECT.ToString();
                    // Users may edit the default marker types.
                    //if template markerType is not specified (or incorrectly, default marker type in the set is used)
                    if (marker.TemplateMarkerTypeId != null && marker.Color != null && marker.TemplateMarkerName != null)
                    {
                        newMarker.TemplateMarkerTypeId = marker.TemplateMarkerTypeId;
                        newMarker.Color = marker.Color;
                        newMarker.TemplateMarkerName = marker.TemplateMarkerName.ToUpper();
                    }
                    else
                    {
                        // This branch runs when any of the three template fields is null;
                        // defaultTemplateMarkerType must then be non-null, and ParseMarkerJsonFile
                        // passes the first type of the current set.
                        newMarker.TemplateMarkerTypeId = defaultTemplateMarkerType.ObjectID.ToString();
                        newMarker.Color = defaultTemplateMarkerType.Color;
                        newMarker.TemplateMarkerName = defaultTemplateMarkerType.Name.ToUpper();
                    }

                    // The V1 shape name is upper-cased so the case-sensitive parse in MarkerShape
                    // can match the upper-case MarkerShapeType names; a name with no match leaves
                    // the default shape.
                    newMarker.MarkerShape = marker.MarkerShape == null ? MarkerShapeType.SQUARE.ToString() : marker.MarkerShape.ToUpper();
                    break;
                case MarkerOriginTypeV1.AIMarker:
                    // AI markers get only their origin here; template id, color and name stay
                    // null, and the shape stays at the enum default.
                    newMarker.MarkerOrigin = MarkerOriginType.AI.ToString();
                    break;
            }

            newMarker.Id = marker.Id;
            newMarker.MrkFileId = marker.MrkFileId;
            newMarker.Annotation = marker.Annotation;
            newMarker.AnnotationFiles = new AnnotationFile[0];  //AnnotaionFiles were not used and files download failed (offline error)
            // A converted marker is always stamped with the current UTC time, never with a time
            // taken from the V1 data.
            newMarker.Modified = DateTimeUtilities.ToUtcString( DateTime.UtcNow );
            return newMarker;
        }
    }

    public class MarkerArray
    {
        public const string JSON_MARKER_FILE_VERSION_V1 = "1.1.0";
        public const string CURRENT_JSON_MARKER_FILE_VERSION = "1.2.0";

        [JsonPropertyName( "version" )]
        public string version { get; set; }
        [JsonPropertyName("templateMarkerSetId")] public string templateMarkerSetId { get; set; }
        [JsonPropertyName("projectId")] public string projectId { get; set; }
        [JsonPropertyName("profileId")] public string profileId { get; set; }
        [JsonPropertyName("markers")] public Marker[] markers { get; set; }

        /// <summary>
        /// If marker contains marker from template marker set => 
        /// Parses accordingly as a V2 (and above) marker type and updates markerset accordingly
        /// </summary>
        /// <param name="jsonString"></param>
        /// <returns></returns>
        public static List<Marker> ParseMarkerJsonFile( string jsonString, ref TemplateMarkerSet currentTemplateMarkerSet)
        {
            // For example, a "1.2.0" file returns its markers unchanged. A "1.0.0" file is
            // deserialized twice: first to learn the version, then as MarkerArrayV1, because that
            // layout uses the key markerset and lower-case marker keys. Any other version returns
            // null, not an empty list.
            List<Marker> result = new List<Marker>();
            MarkerArray markerArray = JsonSerializer.Deserialize<MarkerArray>( jsonString );
            switch ( markerArray.version )
            {
                case "1.0.0":
                    MarkerArrayV1 markerArrayV1 = JsonSerializer.Deserialize<MarkerArrayV1>( jsonString ); //deserialized as a V1 markerset!
                    // new Guid throws when markerset is null or not a valid GUID string;
                    // templateMarkerSetId below is handled the same way.
                    var inputMarkerSetId = new Guid( markerArrayV1.markerset );
                    if ( inputMarkerSetId != currentTemplateMarkerSet.ObjectID ) //templateMarkerSet differ
                        currentTemplateMarkerSet = TemplateMarkerSet.GetTemplateMarkerSet( inputMarkerSetId );

                    foreach ( var m in markerArrayV1.markers )
                    {
                        // The resolved set must have at least one template type, because index 0
                        // supplies the defaults for V1 markers that lack template fields.
                        Marker newMarker = Marker.CopyMarker( m, currentTemplateMarkerSet.TemplateMarkerTypes[ 0 ] );
                        result.Add( newMarker );
                    }
                    break;

                case JSON_MARKER_FILE_VERSION_V1:
                case CURRENT_JSON_MARKER_FILE_VERSION:
                    var inputMarkerSetId2 = new Guid( markerArray.templateMarkerSetId );
                    if ( inputMarkerSetId2 != currentTemplateMarkerSet.ObjectID ) //templateMarkerSet differ
                        currentTemplateMarkerSet = TemplateMarkerSet.GetTemplateMarkerSet( inputMarkerSetId2 );

                    // Markers from 1.1.0 and 1.2.0 files are returned as deserialized, with no
                    // conversion.
                    result = markerArray.markers.ToList();
                    break;

                default:
                    result = null;
                    break;
            }
            return result;
        }
    }
    public class MarkerArrayV1
    {
        public const string JSON_MARKER_FILE_VERSION_V0 = "1.0.0";
        [JsonPropertyName( "version" )]
        public string version { get; set; }
        [JsonPropertyName("markerset")] public string markerset { get; set; }
        [JsonPropertyName("markers")] public MarkerV1[] markers { get; set; }
    }
}
