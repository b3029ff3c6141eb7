/*
 * Holds one profile's metadata and its markers, and derives the trigger mode and interval from
 * flags on the attached radFile. Markers sit in a private list that callers change through the
 * add, delete, update and bulk-add methods, or directly through the list that GetMarkers returns.
 * Both trigger methods check the distance flag, then the time flag, then the program flag, so the
 * first flag that is set decides the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalroNex.Models.Enums;
using RalroNex.Utils;
using Newtonsoft.Json;

namespace RalroNex.Models
{
    public class ProfileInfo
    {
        public Guid Id { get; set; }
        public int ProfileNumber { get; set; }
        public ProfileDirection Direction { get; set; }
        public string ProfilePath { get; set; }
        public string Name { get; set; }
        public int Samples { get; set; }
        public int Traces { get; set; }
        public DateTime MeasuredDate { get; set; }
        public RadFile radFile { get; set; }
        public Geometry GpsOffset { get; set; }
        public CorFileItems CorFile { get; set; }
        public TracePositions Positions { get; set; }

        private readonly List<Marker> _markers = new List<Marker>();

        public List<Marker> GetMarkers()
        {
            return _markers;
        }

        public void AddMarker(Marker marker)
        {
            _markers.Add(marker);
        }

        public void DeleteMarker(string mrkFileId)
        {
            var marker = _markers.FirstOrDefault(m => m.MrkFileId == mrkFileId);
            // If no marker has that id, FirstOrDefault returns null and nothing is removed unless
            // the list holds a null entry. When ids repeat, only the first match goes.
            _markers.Remove(marker);
        }

        public void UpdateMarker(Marker marker)
        {
            var oldMarker = _markers.FirstOrDefault(m => m.MrkFileId == marker.MrkFileId);
            // The replacement is appended, so an updated marker moves to the end of the list. If
            // no marker had the id, this acts as a plain add.
            _markers.Remove(oldMarker);
            _markers.Add(marker);
        }

        public void AddManyMarkers(List<Marker> markers)
        {
            _markers.AddRange(markers);
        }

        public TriggerSetting GetTriggerSetting()
        {
            // radFile must be set before this is called or the flag read throws.
            if (radFile.DISTANCE_FLAG)
            {
                return TriggerSetting.Distance;
            }

            if (radFile.TIME_FLAG)
            {
                return TriggerSetting.Time;
            }

            if (radFile.PROGRAM_FLAG)
            {
                return TriggerSetting.Manual;
            }

            return TriggerSetting.Undefined;
        }

        public double GetTriggerInterval()
        {
            if (radFile.DISTANCE_FLAG)
            {
                return radFile.DISTANCE_INTERVAL;
            }

            if (radFile.TIME_FLAG)
            {
                return radFile.TIME_INTERVAL;
            }

            // A program trigger reports an interval of 1, and with no flag set the interval is 0.
            return radFile.PROGRAM_FLAG ? 1 : 0;
        }

        public ProfileInfo Copy()
        {
            // MemberwiseClone is shallow: the copy shares the same _markers list, radFile,
            // Positions and other reference values as the original.
            return (ProfileInfo) MemberwiseClone();
        }
    }
}
