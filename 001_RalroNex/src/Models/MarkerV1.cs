/*
 * Marker layout of version 1.0.0 marker files, read through MarkerArrayV1, which Marker.CopyMarker
 * turns into a Marker. It mirrors Marker in three ways: ids read back as empty strings instead of
 * null, size is clamped, and shape and origin strings are parsed leniently. The parsing uses the
 * V1 shape and origin enums instead of the current ones.
 */
using System;
using System.Text.Json.Serialization;
using RalroNex.Models.Enums;

namespace RalroNex.Models
{
    public class MarkerV1
    {
        // Marker Variables
        private Int32 _trace;
        private Int32 _sample;
        private MarkerShapeTypeV1 _markerShape;
        private MarkerOriginTypeV1 _markerOrigin;

        private string _mrkFileId;
        private string _id;
        private string _annotation;
        private Int32 _size;
        private string _templateMarkerTypeId;
        private string _color;
        private string _templateMarkerName;

        [JsonPropertyName( "trace" )]
        public Int32 Trace
        {
            get => _trace;
            set => _trace = value;
        }
        [JsonPropertyName( "sample" )]
        public Int32 Sample
        {
            get => _sample;
            set => _sample = value;
        }
        [JsonPropertyName( "mrkFileId" )]
        public string MrkFileId
        {
            get
            {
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
            set {
                // This uses the same clamping as Marker.Size, so a size converted by CopyMarker is
                // already in range.
                if (value <= Constants.MIN_MARKERSIZE) _size = Constants.MIN_MARKERSIZE;
                else if (value >= Constants.MAX_MARKERSIZE) _size = Constants.MAX_MARKERSIZE;
                else _size = value;
            }
        }

        /// <summary>
        /// The JSON keys here are all lower case, unlike Marker's camelCase keys, so they bind only
        /// when the data is read as MarkerV1 with the default case-sensitive matching used in
        /// ParseMarkerJsonFile.
        /// </summary>
        [JsonPropertyName( "markershape" )]
        public string MarkerShape
        {
            // This always returns an enum name, never null, even when the JSON had no markershape
            // key.
            get { return _markerShape.ToString(); }
            set {
                try {
                    if (Enum.TryParse(value, out MarkerShapeTypeV1 test))
                        _markerShape = test;
                }
                catch { }
            }
        }
        [JsonPropertyName( "markerorigin" )]
        public string MarkerOrigin
        {
            get { return _markerOrigin.ToString(); }
            set {
                try {
                    // An unparsable origin keeps the current value, which for a fresh instance is
                    // the enum default.
                    if (Enum.TryParse(value, out MarkerOriginTypeV1 test))
                        _markerOrigin = test;
                }
                catch { }
            }
        }

        /// <summary>
        /// This may stay null; CopyMarker falls back to the default template type when this field,
        /// Color or TemplateMarkerName is null.
        /// </summary>
        [JsonPropertyName("templatemarkertypeid")]
        public string TemplateMarkerTypeId
        {
            get => _templateMarkerTypeId;
            set => _templateMarkerTypeId = value;
        }

        [JsonPropertyName("color")]
        public string Color
        {
            get => _color;
            set => _color = value;
        }

        [JsonPropertyName("templatemarkername")]
        public string TemplateMarkerName
        {
            get => _templateMarkerName;
            set => _templateMarkerName = value;
        }

        /// <summary>
        /// Neither timestamp is read from or written to JSON, and CopyMarker does not use them.
        /// </summary>
        [JsonIgnore] public DateTime CreateDate { get; set; }

        [JsonIgnore]
        public DateTime Modified { get; set; }
    }
}
