/*
 * Reads a tab-separated cor file into CorFileItem rows and turns them into matching position and
 * trace-timestamp lists. ReadCorFile skips rows with fewer than ten fields and returns null if
 * anything throws. ToPositionAndTraceWithTimeList keeps only the last of any adjacent rows sharing
 * a timestamp. It projects positions through the GeoReference when one is set and otherwise uses
 * raw longitude and latitude.
 */
using RalroNex.Services.Utils;
using RalroNex.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace RalroNex.Models
{
    public class CorFileItems
    {
        public List<CorFileItem> CorFileItemList;

        public static CorFileItems ReadCorFile(string corFilePath)
        {
            CorFileItems corFileItems = new CorFileItems();
            corFileItems.CorFileItemList = new List<CorFileItem>();
            try
            {
                using (StreamReader sr = new StreamReader(corFilePath))
                {
                    string line;
                    do
                    {
                        line = sr.ReadLine();
                        if (line != null)
                        {
                            CorFileItem corFileItem = new CorFileItem();
                            string[] tokens = line.Split('\t');
                            // Columns are: 0 trace, 1 date, 2 time, 3 latitude, 4 its unit, 5
                            // longitude, 6 its unit, 7 height, 9 fix level. Column 8 is not read.
                            if (tokens.Length >= 10)
                            {
                                corFileItem.TraceNo = Convert.ToInt32(tokens[0]);
                                // Date and time are joined as "dateTtimeZ" so FromUtcString reads
                                // them as one UTC value.
                                corFileItem.TraceTime = DateTimeUtilities.FromUtcString(tokens[1] + 'T' + tokens[2] + 'Z');
                                // Invariant culture keeps "." as the decimal point whatever the
                                // device locale.
                                corFileItem.Latitude = Convert.ToDouble(tokens[3], CultureInfo.InvariantCulture);
                                corFileItem.LatUnit = tokens[4].Trim();
                                corFileItem.Longitude = Convert.ToDouble(tokens[5], CultureInfo.InvariantCulture);
                                corFileItem.LongUnit = tokens[6].Trim();
                                corFileItem.Height = Convert.ToDouble(tokens[7], CultureInfo.InvariantCulture);
                                corFileItem.FixLevel = Convert.ToInt32(tokens[9]);
                                corFileItems.CorFileItemList.Add(corFileItem);
                            }
                        }
                    }
                    while (line != null);
                    sr.Close();
                }
            }
            catch (Exception)
            {
                // One malformed numeric field is enough to discard every row read so far and
                // return null.
                corFileItems = null;
            }
            return corFileItems;
        }

        public (List<PositionWithTime>, List<TraceWithTimeStamp>) ToPositionAndTraceWithTimeList(CoordinateReference coordinateRef)
        {
            List<PositionWithTime> positions = new List<PositionWithTime>();
            List<TraceWithTimeStamp> traces = new List<TraceWithTimeStamp>();
            // coordinateRef must not be null. Only its GeoReference decides between projected XY
            // and raw longitude/latitude.
            bool useLatLong = coordinateRef.GeoReference == null;
            for (int i = 0; i < CorFileItemList.Count; i++)
            {
                CorFileItem corFileItem = CorFileItemList[i];
                long timestamp = corFileItem.TraceTime.Ticks;
                // only the last item of a run with the same time is used
                if (i < CorFileItemList.Count - 1 && CorFileItemList[i + 1].TraceTime.Ticks == timestamp)
                {
                    // Only neighbours are compared: times t1, t1, t2 keep the rows at indices 1
                    // and 2, but t1, t2, t1 keep all three.
                    continue;
                }
                double x, y;
                if (!useLatLong)
                {
                    (x, y) = Helpers.GetXYfromLatLong(corFileItem.Latitude, corFileItem.Longitude, coordinateRef.GeoReference);
                }
                else
                {
                    // With no georeference, X holds longitude and Y holds latitude.
                    x = corFileItem.Longitude;
                    y = corFileItem.Latitude;
                }
                positions.Add(new PositionWithTime() { X = x, Y = y, Z = corFileItem.Height, Timestamp = timestamp, FixLevel = corFileItem.FixLevel });
                // Both lists grow together, so index i in one matches index i in the other.
                traces.Add(new TraceWithTimeStamp(timestamp, corFileItem.TraceNo));
            }
            return (positions, traces);
        }
    }
}
