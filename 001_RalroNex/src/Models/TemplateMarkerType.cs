/*
 * Holds one marker type as get/set properties over private fields, plus a read-only Color string
 * that is worked out from Opacity and RGBColor on every read. ColorName, CreateDate and Modified
 * are stored but play no part in Color. CreateDate and Modified stay at DateTime.MinValue unless
 * they are set.
 */
using System;

namespace RalroNex.Models
{
    public class TemplateMarkerType
    {
        #region Fields
        private int _templateMarkerTypeID = default;
        private Guid _objectID = default;
        /// <summary>
        /// Packed as 0xRRGGBB; Color ignores any bits above the low 24.
        /// </summary>
        private int _rgbColor = default;
        /// <summary>
        /// Alpha from 0 to 255; only its low byte reaches Color.
        /// </summary>
        private int _opacity = default;
        private string _name = default;
        private string _description = default;
        private DateTime _createDate = default;
        private DateTime _modified = default;
        private string _UIName = default;
        #endregion
        #region Properties
        public int TemplateMarkerTypeID
        {
            get
            {
                return _templateMarkerTypeID;
            }
            set
            {
                _templateMarkerTypeID = value;
            }
        }
        public Guid ObjectID
        {
            get
            {
                return _objectID;
            }
            set
            {
                _objectID = value;
            }
        }
        public string Color
        {
            get
            {
                // Builds "#AARRGGBB" by putting the low byte of Opacity into bits 24 to 31 and the
                // low 24 bits of RGBColor below it; X8 then prints eight uppercase hex digits.
                // With Opacity 255 the int is negative and X8 prints its two's-complement bits, so
                // RGB 0xFFA500 gives "#FFFFA500", and Opacity 128 with RGB 255 gives "#800000FF".
                // The masks cut off out-of-range values instead of rejecting them.
                return "#" + ((((Opacity & 0xff) << 24) | (RGBColor & 0xffffff)).ToString("X8"));
            }
        }
        public int RGBColor
        {
            get
            {
                return _rgbColor;
            }
            set
            {
                _rgbColor = value;
            }
        }
        /// <summary>
        /// A label only: Color does not read it, so it can differ from RGBColor.
        /// </summary>
        public string ColorName { get; set; } = default;
        public int Opacity
        {
            get
            {
                return _opacity;
            }
            set
            {
                _opacity = value;
            }
        }
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }
        public string UIName
        {
            get
            {
                return _UIName;
            }
            set
            {
                _UIName = value;
            }
        }
        public string Description
        {
            get
            {
                return _description;
            }
            set
            {
                _description = value;
            }
        }
        public DateTime CreateDate
        {
            get
            {
                return _createDate;
            }
            set
            {
                _createDate = value;
            }
        }
        public DateTime Modified
        {
            get
            {
                return _modified;
            }
            set
            {
                _modified = value;
            }
        }
        
        #endregion
        #region Constructor
        /// <summary>
        /// Leaves every field at its default, with colour 0 and opacity 0, so Color is "#00000000"
        /// until these are set.
        /// </summary>
        public TemplateMarkerType()
        {

        }
        #endregion
    }
}
