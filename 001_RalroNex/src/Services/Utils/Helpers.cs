using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Acr.UserDialogs;
using RalroNex.Models;
using RalroNex.Models.Enums;
using RalroNex.Utils;

namespace RalroNex.Services.Utils
{
    /// <summary>
    /// Shared helpers: the loading dialog, property lookup by name, NMEA GGA decoding, conversion
    /// between latitude/longitude and local X/Y metres, the profile side-file readers (.coa, .tts,
    /// .cob), and the array routines used to line positions up with traces.
    /// </summary>
    public static class Helpers
    {
        #region Loading dialog

        private static readonly object _dialogLock = new object();
        private static IProgressDialog _genericDialog;

        /// <summary>
        /// Shows a loading dialog with the text. Only one is kept: a dialog still open is closed
        /// first.
        /// </summary>
        public static void ShowGenericDialog(string text)
        {
            lock (_dialogLock)
            {
                CloseGenericDialog();
                _genericDialog = UserDialogs.Instance.Loading(text);
            }
        }

        /// <summary>
        /// Closes the dialog of ShowGenericDialog. Does nothing when none is open.
        /// </summary>
        public static void HideGenericDialog()
        {
            lock (_dialogLock)
            {
                CloseGenericDialog();
            }
        }

        private static void CloseGenericDialog()
        {
            if (_genericDialog == null)
            {
                return;
            }
            _genericDialog.Hide();
            _genericDialog.Dispose();
            _genericDialog = null;
        }

        #endregion

        #region Properties and time

        private static readonly ConcurrentDictionary<(Type, string), PropertyInfo> _propertyCache =
            new ConcurrentDictionary<(Type, string), PropertyInfo>();

        /// <summary>
        /// The value of the public instance property with that name, cast to T. Throws
        /// ArgumentException when the type has no such property.
        /// </summary>
        public static T GetPropertyValue<T>(this object obj, string propertyName)
        {
            if (obj == null)
            {
                throw new ArgumentNullException(nameof(obj));
            }

            PropertyInfo property = _propertyCache.GetOrAdd((obj.GetType(), propertyName),
                key => key.Item1.GetProperty(key.Item2, BindingFlags.Public | BindingFlags.Instance));
            if (property == null)
            {
                throw new ArgumentException($"{obj.GetType().Name} has no property {propertyName}", nameof(propertyName));
            }
            return (T)property.GetValue(obj);
        }

        /// <summary>
        /// Local time as "yyyy-MM-dd HH:mm:ss".
        /// </summary>
        public static string ToLocalTimeString(DateTime dateTime)
        {
            return DateTimeUtilities.ToLocalTimeString(dateTime);
        }

        #endregion

        #region Local coordinates

        /// <summary>
        /// Rotates (x, y) counter-clockwise by the angle in radians.
        /// </summary>
        public static (double x, double y) RotateXY(double x, double y, double angle)
        {
            double cos = Math.Cos(angle);
            double sin = Math.Sin(angle);
            return (x * cos - y * sin, x * sin + y * cos);
        }

        /// <summary>
        /// Local X (east) and Y (north) in metres of a latitude/longitude against the geo-reference
        /// point, on a plane tangent at that point and turned by its Rotation (degrees). Without a
        /// geo-reference X is the longitude and Y the latitude, as in CorFileItems.
        /// </summary>
        public static (double x, double y) GetXYfromLatLong(double latitude, double longitude, GeoReference geoRef)
        {
            if (geoRef == null)
            {
                return (longitude, latitude);
            }

            double deltaLon = longitude - geoRef.Longitude;
            // The short way round, so points on both sides of the 180° meridian stay close.
            if (deltaLon > 180) deltaLon -= 360;
            else if (deltaLon < -180) deltaLon += 360;

            double east = DegToRad(deltaLon) * PositioningUtilities.EarthRadius * Math.Cos(DegToRad(geoRef.Latitude));
            double north = DegToRad(latitude - geoRef.Latitude) * PositioningUtilities.EarthRadius;
            return RotateXY(east, north, -DegToRad(geoRef.Rotation));
        }

        /// <summary>
        /// The inverse of GetXYfromLatLong: latitude/longitude of a local position. Z is carried
        /// over as the elevation. Without a geo-reference Globals.FAKE_GEOREF is used.
        /// </summary>
        public static GpsPoint GetGpsPointFromPosition(Position position, GeoReference geoRef)
        {
            if (position == null)
            {
                return null;
            }
            geoRef ??= Globals.FAKE_GEOREF;

            var (east, north) = RotateXY(position.X, position.Y, DegToRad(geoRef.Rotation));
            double latitude = geoRef.Latitude + RadToDeg(north / PositioningUtilities.EarthRadius);
            double longitude = geoRef.Longitude + RadToDeg(east / (PositioningUtilities.EarthRadius * Math.Cos(DegToRad(geoRef.Latitude))));
            if (longitude > 180) longitude -= 360;
            else if (longitude < -180) longitude += 360;

            return new GpsPoint
            {
                Latitude = latitude,
                Longitude = longitude,
                Elevation = position.Z
            };
        }

        /// <summary>
        /// Every position as latitude/longitude, keeping its timestamp and fix level.
        /// </summary>
        public static List<GpsPoint> GetLatLongfromPositionList(this List<PositionWithTime> positions, GeoReference geoRef)
        {
            var points = new List<GpsPoint>();
            if (positions == null)
            {
                return points;
            }
            foreach (var position in positions)
            {
                GpsPoint point = GetGpsPointFromPosition(position, geoRef);
                points.Add(new GpsPointWithTime
                {
                    Latitude = point.Latitude,
                    Longitude = point.Longitude,
                    Elevation = point.Elevation,
                    Timestamp = position.Timestamp,
                    FixLevel = position.FixLevel
                });
            }
            return points;
        }

        /// <summary>
        /// A fix as a local position. Pseudo (total station) fixes and fixes without a
        /// geo-reference are already planar: X is the longitude field and Y the latitude field.
        /// The timestamp is the fix time in ticks.
        /// </summary>
        public static PositionWithTime ToLocalCoords(this PositionData positionData, GeoReference geoRef)
        {
            double x, y;
            if (positionData.PseudoFormat || geoRef == null)
            {
                x = positionData.Longitude;
                y = positionData.Latitude;
            }
            else
            {
                (x, y) = GetXYfromLatLong(positionData.Latitude, positionData.Longitude, geoRef);
            }

            return new PositionWithTime
            {
                X = x,
                Y = y,
                Z = positionData.Altitude,
                Timestamp = positionData.Timestamp.Ticks,
                FixLevel = positionData.Fix
            };
        }

        private static double DegToRad(double degrees)
        {
            return degrees * Math.PI / 180.0;
        }

        private static double RadToDeg(double radians)
        {
            return radians * 180.0 / Math.PI;
        }

        #endregion

        #region NMEA GGA

        /// <summary>
        /// Decodes a GGA sentence ($GPGGA, $GNGGA, ...) into positionData (a new one when null).
        /// Latitude and longitude become signed degrees; with pseudoFormat they are taken as the
        /// planar northing and easting a total station sends in those fields. The timestamp is the
        /// sentence's UTC time on the current UTC date. A sentence without a fix (quality 0 and no
        /// coordinates) decodes with Fix 0 and leaves the coordinates as they were. A checksum, when
        /// present, must match. On failure positionData is unchanged, error says why and the result
        /// is false.
        /// </summary>
        public static bool DecodeGGA(string nmea, ref PositionData positionData, ref string error, bool pseudoFormat)
        {
            return DecodeGGA(nmea, ref positionData, ref error, pseudoFormat, DateTime.UtcNow);
        }

        /// <summary>
        /// Decodes a pseudo GGA sentence from a total station, whose latitude and longitude fields
        /// hold local northing and easting in metres. A missing quality field counts as the
        /// total-station fix level.
        /// </summary>
        public static bool DecodePseudoGGA(string nmea, ref PositionData positionData, ref string error)
        {
            return DecodeGGA(nmea, ref positionData, ref error, true, DateTime.UtcNow);
        }

        /// <param name="referenceUtc">A UTC time near the fix; its date completes the sentence's
        /// time of day.</param>
        private static bool DecodeGGA(string nmea, ref PositionData positionData, ref string error, bool pseudoFormat, DateTime referenceUtc)
        {
            if (string.IsNullOrWhiteSpace(nmea))
            {
                error = "Empty GGA sentence";
                return false;
            }

            string sentence = nmea.Replace("\0", string.Empty).Trim();
            int start = sentence.IndexOf('$');
            if (start > 0)
            {
                sentence = sentence.Substring(start);
            }

            int star = sentence.IndexOf('*');
            if (star >= 0)
            {
                string given = sentence.Substring(star + 1).Trim();
                if (given.Length < 2 ||
                    !string.Equals(given.Substring(0, 2), PositioningUtilities.CalculateNmeaChecksum(sentence), StringComparison.OrdinalIgnoreCase))
                {
                    error = "Checksum mismatch in " + sentence;
                    return false;
                }
                sentence = sentence.Substring(0, star);
            }

            string[] fields = sentence.Split(',');
            if (!fields[0].TrimStart('$').EndsWith("GGA", StringComparison.OrdinalIgnoreCase))
            {
                error = "Not a GGA sentence: " + sentence;
                return false;
            }
            if (fields.Length < 10)
            {
                error = "Too few fields in " + sentence;
                return false;
            }

            // Quality (field 6)
            int fix;
            if (string.IsNullOrWhiteSpace(fields[6]))
            {
                fix = pseudoFormat ? (int)NmeaFixLevelType.TotalStation : 0;
            }
            else if (!int.TryParse(fields[6].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out fix))
            {
                error = "Invalid quality field '" + fields[6] + "'";
                return false;
            }

            // Time of day (field 1)
            DateTime timestamp = DateTime.SpecifyKind(referenceUtc, DateTimeKind.Utc);
            if (!string.IsNullOrWhiteSpace(fields[1]))
            {
                if (!TryParseTimeOfDay(fields[1].Trim(), out TimeSpan timeOfDay))
                {
                    error = "Invalid time field '" + fields[1] + "'";
                    return false;
                }
                timestamp = CombineDateAndTimeOfDay(referenceUtc, timeOfDay);
            }

            // Latitude (2, 3) and longitude (4, 5)
            bool hasPosition = !string.IsNullOrWhiteSpace(fields[2]) && !string.IsNullOrWhiteSpace(fields[4]);
            double latitude = 0, longitude = 0;
            if (hasPosition)
            {
                if (!TryParseCoordinate(fields[2], fields[3], pseudoFormat, 2, out latitude) ||
                    (!pseudoFormat && Math.Abs(latitude) > 90))
                {
                    error = "Invalid latitude '" + fields[2] + "," + fields[3] + "'";
                    return false;
                }
                if (!TryParseCoordinate(fields[4], fields[5], pseudoFormat, 3, out longitude) ||
                    (!pseudoFormat && Math.Abs(longitude) > 180))
                {
                    error = "Invalid longitude '" + fields[4] + "," + fields[5] + "'";
                    return false;
                }
            }
            else if (fix > 0)
            {
                error = "No coordinates in " + sentence;
                return false;
            }

            // Altitude above mean sea level (field 9)
            double altitude = positionData?.Altitude ?? 0;
            if (!string.IsNullOrWhiteSpace(fields[9]) &&
                !double.TryParse(fields[9].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out altitude))
            {
                error = "Invalid altitude field '" + fields[9] + "'";
                return false;
            }

            positionData ??= new PositionData();
            positionData.PseudoFormat = pseudoFormat;
            positionData.Timestamp = timestamp;
            positionData.Fix = fix;
            positionData.Altitude = altitude;
            if (hasPosition)
            {
                positionData.Latitude = latitude;
                positionData.Longitude = longitude;
            }
            return true;
        }

        /// <summary>
        /// "hhmmss" or "hhmmss.ss".
        /// </summary>
        private static bool TryParseTimeOfDay(string text, out TimeSpan timeOfDay)
        {
            timeOfDay = TimeSpan.Zero;
            if (text.Length < 6 ||
                !int.TryParse(text.Substring(0, 2), NumberStyles.None, CultureInfo.InvariantCulture, out int hours) ||
                !int.TryParse(text.Substring(2, 2), NumberStyles.None, CultureInfo.InvariantCulture, out int minutes) ||
                !double.TryParse(text.Substring(4), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double seconds))
            {
                return false;
            }
            if (hours > 23 || minutes > 59 || seconds >= 61)
            {
                return false;
            }
            timeOfDay = new TimeSpan(hours, minutes, 0) + TimeSpan.FromTicks((long)Math.Round(seconds * TimeSpan.TicksPerSecond));
            return true;
        }

        /// <summary>
        /// The time of day on the reference date, or on the day before or after when that is
        /// nearer: a fix from 23:59:59 read at 00:00:01 belongs to the previous day.
        /// </summary>
        private static DateTime CombineDateAndTimeOfDay(DateTime reference, TimeSpan timeOfDay)
        {
            DateTime candidate = reference.Date + timeOfDay;
            if ((candidate - reference).TotalHours > 12)
            {
                candidate = candidate.AddDays(-1);
            }
            else if ((reference - candidate).TotalHours > 12)
            {
                candidate = candidate.AddDays(1);
            }
            return DateTime.SpecifyKind(candidate, DateTimeKind.Utc);
        }

        /// <summary>
        /// NMEA "ddmm.mmmm" (latitude) or "dddmm.mmmm" (longitude) and its hemisphere, as signed
        /// degrees. In pseudo format the value is a plain number and only the sign is taken from
        /// the hemisphere.
        /// </summary>
        private static bool TryParseCoordinate(string value, string hemisphere, bool pseudoFormat, int degreeDigits, out double result)
        {
            result = 0;
            if (!double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
            {
                return false;
            }

            if (pseudoFormat)
            {
                result = number;
            }
            else
            {
                if (number < 0)
                {
                    return false;
                }
                double degrees = Math.Floor(number / 100.0);
                double minutes = number - degrees * 100.0;
                if (minutes >= 60.0 || degrees >= Math.Pow(10, degreeDigits))
                {
                    return false;
                }
                result = degrees + minutes / 60.0;
            }

            string h = (hemisphere ?? "").Trim().ToUpperInvariant();
            if (h == "S" || h == "W")
            {
                result = -result;
            }
            return true;
        }

        #endregion

        #region Profile side files

        /// <summary>
        /// The path of the profile's file with that extension, for example
        /// "folder/p_r_0001.coa" for (folder, "p_r_0001", ".coa"). Case is ignored when the exact
        /// name is not found. Returns null when there is no such file.
        /// </summary>
        public static string GetCorrespodingFile(string folder, string profileName, string extension)
        {
            if (string.IsNullOrEmpty(folder) || string.IsNullOrEmpty(profileName) || !Directory.Exists(folder))
            {
                return null;
            }
            extension ??= "";
            if (extension.Length > 0 && !extension.StartsWith("."))
            {
                extension = "." + extension;
            }

            string fileName = profileName + extension;
            string path = Path.Combine(folder, fileName);
            if (File.Exists(path))
            {
                return path;
            }
            return Directory.GetFiles(folder)
                .FirstOrDefault(f => string.Equals(Path.GetFileName(f), fileName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Reads a .coa file (GGA sentences with the time they were received) into local
        /// positions. Each line is the receive time in ticks, a tab and the GGA sentence, as the
        /// measuring actor writes them; lines end with CR. The receive time is the position's
        /// timestamp, which is also what spaces the copies padded in front of the first fix. A
        /// line without ticks takes the sentence's own UTC time. Sentences that do not decode or
        /// have no fix are skipped.
        /// The first fix sets the coordinate reference when it has none yet: the geo-reference for
        /// GGA, the draw offset (X from longitude, Y from latitude) for pseudo GGA, as for .cor
        /// files.
        /// </summary>
        public static List<PositionWithTime> GetPositionsFromCoaFile(ref CoordinateReference coordinateRef, string coaFile, bool pseudoGga)
        {
            var positions = new List<PositionWithTime>();
            List<PositionData> fixes = ReadCoaFile(coaFile, pseudoGga);
            if (fixes.Count == 0)
            {
                return positions;
            }

            coordinateRef ??= new CoordinateReference();
            if (pseudoGga)
            {
                coordinateRef.CoordinateOffset ??= fixes[0].AsDrawOffset();
            }
            else
            {
                coordinateRef.GeoReference ??= fixes[0].AsGeoRef();
            }

            foreach (var fix in fixes)
            {
                positions.Add(fix.ToLocalCoords(coordinateRef.GeoReference));
            }
            return positions;
        }

        private static List<PositionData> ReadCoaFile(string coaFile, bool pseudoGga)
        {
            var fixes = new List<PositionData>();
            if (string.IsNullOrEmpty(coaFile) || !File.Exists(coaFile))
            {
                return fixes;
            }

            DateTime reference = File.GetLastWriteTimeUtc(coaFile);
            // ReadLines splits on CR, LF and CRLF alike.
            foreach (string rawLine in File.ReadLines(coaFile))
            {
                string line = rawLine.Replace("\0", string.Empty).Trim();
                if (line.Length == 0)
                {
                    continue;
                }

                string head = "";
                string gga = line;
                int dollar = line.IndexOf('$');
                if (dollar > 0)
                {
                    head = line.Substring(0, dollar);
                    gga = line.Substring(dollar);
                }
                else if (dollar < 0)
                {
                    int tab = line.IndexOf('\t');
                    if (tab > 0)
                    {
                        head = line.Substring(0, tab);
                        gga = line.Substring(tab + 1);
                    }
                }

                long ticks = 0;
                head = head.Trim().TrimEnd(',', ';').Trim();
                bool hasTicks = head.Length > 0 &&
                                long.TryParse(head, NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks) &&
                                ticks > 0 && ticks <= DateTime.MaxValue.Ticks;
                if (hasTicks)
                {
                    reference = new DateTime(ticks, DateTimeKind.Utc);
                }

                PositionData positionData = new PositionData();
                string error = "";
                if (!DecodeGGA(gga, ref positionData, ref error, pseudoGga, reference))
                {
                    continue;
                }
                if (positionData.Fix < 1)
                {
                    continue;
                }
                if (hasTicks)
                {
                    positionData.Timestamp = new DateTime(ticks);
                }
                fixes.Add(positionData);
            }
            return fixes;
        }

        /// <summary>
        /// Trace times from the PPS strobe (.tts) of a profile. Empty when there is no such file.
        /// </summary>
        public static List<TraceWithTimeStamp> OpenAndParseTtsFile(string projectFolderName, string profileName)
        {
            return ParseTraceTimeFile(GetCorrespodingFile(projectFolderName, profileName, Constants.FILEEXTENSION_TTS_FILE));
        }

        /// <summary>
        /// Trace times from the antenna clock (.cob) of a profile. Empty when there is no such
        /// file.
        /// </summary>
        public static List<TraceWithTimeStamp> OpenAndParseCobFile(string projectFolderName, string profileName)
        {
            return ParseTraceTimeFile(GetCorrespodingFile(projectFolderName, profileName, Constants.FILEEXTENSION_TRACE_TIME_FILE));
        }

        /// <summary>
        /// One trace per line: its number and its time, separated by a tab (also ',', ';' or
        /// spaces), in either order. The time is ticks or a UTC date and time ("2024-05-01
        /// 12:00:00.250", with or without 'T' and 'Z'); ticks are told from the trace number by
        /// size. Lines that hold no trace number and time, such as a header, are skipped.
        /// </summary>
        private static List<TraceWithTimeStamp> ParseTraceTimeFile(string file)
        {
            var traces = new List<TraceWithTimeStamp>();
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
            {
                return traces;
            }

            foreach (string rawLine in File.ReadLines(file))
            {
                string[] tokens = rawLine.Replace("\0", string.Empty)
                    .Split(new[] { '\t', ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (tokens.Length < 2)
                {
                    continue;
                }

                int? traceNumber = null;
                long? ticks = null;
                var rest = new List<string>();
                foreach (string token in tokens)
                {
                    if (long.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out long number))
                    {
                        // Trace numbers are far below the ticks of any date after year 1.
                        if (number >= 0 && number <= int.MaxValue && traceNumber == null)
                        {
                            traceNumber = (int)number;
                            continue;
                        }
                        if (number > int.MaxValue && number <= DateTime.MaxValue.Ticks && ticks == null)
                        {
                            ticks = number;
                            continue;
                        }
                    }
                    rest.Add(token);
                }

                if (ticks == null && rest.Count > 0)
                {
                    string text = string.Join(" ", rest);
                    if (DateTime.TryParse(text, CultureInfo.InvariantCulture,
                            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime time))
                    {
                        ticks = time.Ticks;
                    }
                }

                if (traceNumber != null && ticks != null)
                {
                    traces.Add(new TraceWithTimeStamp(ticks.Value, traceNumber.Value));
                }
            }
            return traces;
        }

        #endregion

        #region Arrays

        /// <summary>
        /// y(x) linearly interpolated at newLength points evenly spaced from the first to the last
        /// x. The x values must rise.
        /// </summary>
        public static double[] ResampleToEquidistant(double[] x, double[] y, int newLength)
        {
            if (x == null || y == null || newLength <= 0)
            {
                return new double[0];
            }

            var result = new double[newLength];
            int n = Math.Min(x.Length, y.Length);
            if (n == 0)
            {
                return result;
            }
            if (n == 1 || newLength == 1)
            {
                for (int i = 0; i < newLength; i++) result[i] = y[0];
                return result;
            }

            double start = x[0];
            double end = x[n - 1];
            double step = (end - start) / (newLength - 1);
            int j = 0;
            for (int i = 0; i < newLength; i++)
            {
                double xi = (i == newLength - 1) ? end : start + i * step;
                while (j < n - 2 && x[j + 1] < xi)
                {
                    j++;
                }
                double x0 = x[j];
                double x1 = x[j + 1];
                double frac = x1 > x0 ? (xi - x0) / (x1 - x0) : 0;
                frac = Math.Max(0, Math.Min(1, frac));
                result[i] = y[j] + (y[j + 1] - y[j]) * frac;
            }
            return result;
        }

        /// <summary>
        /// Centred moving average over window values, shortened at both ends. The result has the
        /// input's length.
        /// </summary>
        public static double[] MovingAverage(double[] values, int window)
        {
            if (values == null)
            {
                return new double[0];
            }
            int n = values.Length;
            var result = new double[n];
            if (n == 0)
            {
                return result;
            }
            if (window < 1)
            {
                window = 1;
            }

            var prefix = new double[n + 1];
            for (int i = 0; i < n; i++)
            {
                prefix[i + 1] = prefix[i] + values[i];
            }

            int before = window / 2;
            int after = window - before - 1;
            for (int i = 0; i < n; i++)
            {
                int from = Math.Max(0, i - before);
                int to = Math.Min(n - 1, i + after);
                result[i] = (prefix[to + 1] - prefix[from]) / (to - from + 1);
            }
            return result;
        }

        /// <summary>
        /// Divides every value by max. A max of 0, NaN or infinity leaves the array as it is.
        /// </summary>
        public static void NormalizeArr(ref double[] values, double max)
        {
            if (values == null || max == 0 || double.IsNaN(max) || double.IsInfinity(max))
            {
                return;
            }
            for (int i = 0; i < values.Length; i++)
            {
                values[i] /= max;
            }
        }

        /// <summary>
        /// Grey levels of a trace: each sample scaled by the trace's largest absolute sample, so 0
        /// gives 127 and that largest sample 255 when positive, 0 when negative. An all-zero trace
        /// is all 127. Fills as many bytes as both arrays hold.
        /// </summary>
        public static void ConvertIntToByteArray(int[] samples, byte[] bytes)
        {
            if (samples == null || bytes == null)
            {
                return;
            }
            int n = Math.Min(samples.Length, bytes.Length);

            long maxAbs = 0;
            for (int i = 0; i < n; i++)
            {
                long abs = Math.Abs((long)samples[i]);
                if (abs > maxAbs) maxAbs = abs;
            }

            for (int i = 0; i < n; i++)
            {
                double level = maxAbs == 0 ? 127 : 127 + 128.0 * samples[i] / maxAbs;
                bytes[i] = (byte)Math.Max(0, Math.Min(255, Math.Round(level)));
            }
        }

        #endregion
    }
}
