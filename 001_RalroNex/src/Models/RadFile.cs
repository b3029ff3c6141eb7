/*
 * Holds a set of named header values as strings in one dictionary and exposes them as typed
 * properties that parse on read and format on write. InitRadFile fills an instance from an antenna
 * property set and process-wide Globals. ReadRadFile rebuilds one from "LABEL: value" text lines,
 * and WriteRadLines emits the same labels back in a fixed order. Labels come from the Names enum
 * with underscores turned into spaces, and the properties, reader and writer meet only through
 * that label-keyed dictionary. Some setters reject negative numbers or unknown unit strings,
 * groups of flags clear each other when one is set true, and both factory methods return null on
 * any exception instead of throwing.
 */
using RalroNex.Services.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using static RalroNex.Models.RadFile;

namespace RalroNex.Models
{
    /// <summary>
    /// An instance starts with every label present and empty; beyond that nothing limits which keys
    /// exist, since SetRaw may add any.
    /// </summary>
    public class RadFile
    {
        /// <summary>
        /// Label-to-text store behind every property; values stay strings, so raw keys added
        /// through SetRaw live beside the typed ones, and typed getters parse the text again on
        /// each access.
        /// </summary>
        readonly Dictionary<string, string> data;

        /// <summary>
        /// Because every label starts as an empty string rather than absent, typed getters on a
        /// fresh instance take their parse-failure path: 0, 0.0, false, empty text, and -1 for
        /// POSITION TYPE.
        /// </summary>
        public RadFile()
        {
            data = new Dictionary<string, string>();
            // Ensures that all names have entries.
            foreach (Names n in Enum.GetValues(typeof(Names)))
            {
                data[GetName(n)] = "";
            }
        }

        /// <summary>
        /// Unsigned, so negative sample counts cannot be assigned; stored as the current culture's
        /// integer text.
        /// </summary>
        public uint SAMPLES
        {
            get { return GetUint(Names.SAMPLES); }
            set { SetUint(Names.SAMPLES, value); }
        }

        /// <summary>
        /// Unlike SIGNAL POSITION, this setter goes through SetUDouble, so a negative frequency
        /// throws ArgumentOutOfRangeException; in InitRadFile and ReadRadFile that exception is
        /// caught and the method returns null.
        /// </summary>
        public double FREQUENCY
        {
            get { return GetDouble(Names.FREQUENCY); }
            set { SetUDouble(Names.FREQUENCY, value); }
        }

        public uint FREQUENCY_STEPS
        {
            get { return GetUint(Names.FREQUENCY_STEPS); }
            set { SetUint(Names.FREQUENCY_STEPS, value); }
        }

        public double SIGNAL_POSITION
        {
            get { return GetDouble(Names.SIGNAL_POSITION); }
            set { SetDouble(Names.SIGNAL_POSITION, value); }
        }

        public double RAW_SIGNAL_POSITION
        {
            get { return GetDouble(Names.RAW_SIGNAL_POSITION); }
            set { SetDouble(Names.RAW_SIGNAL_POSITION, value); }
        }

        /// <summary>
        /// One of four trigger flags (distance, time, program, external) kept mutually exclusive:
        /// setting any of them true clears the other three, while setting one false touches only
        /// itself, so all four may end up false. Example: with TIME FLAG at 1, assigning
        /// DISTANCE_FLAG = true leaves DISTANCE at 1 and TIME, PROGRAM, EXTERNAL at 0.
        /// </summary>
        public bool DISTANCE_FLAG
        {
            get { return GetBoolean(Names.DISTANCE_FLAG); }
            set
            {
                SetBoolean(Names.DISTANCE_FLAG, value);
                if (value)
                {
                    SetBoolean(Names.TIME_FLAG, false);
                    SetBoolean(Names.PROGRAM_FLAG, false);
                    SetBoolean(Names.EXTERNAL_FLAG, false);
                }
            }
        }

        /// <summary>
        /// Same exclusion rule as DISTANCE_FLAG; InitRadFile picks this flag for trigger type 0.
        /// </summary>
        public bool TIME_FLAG
        {
            get { return GetBoolean(Names.TIME_FLAG); }
            set
            {
                SetBoolean(Names.TIME_FLAG, value);
                if (value)
                {
                    SetBoolean(Names.DISTANCE_FLAG, false);
                    SetBoolean(Names.PROGRAM_FLAG, false);
                    SetBoolean(Names.EXTERNAL_FLAG, false);
                }
            }
        }

        /// <summary>
        /// InitRadFile picks this flag for trigger type 2, which also clears the time and distance
        /// flags.
        /// </summary>
        public bool PROGRAM_FLAG
        {
            get { return GetBoolean(Names.PROGRAM_FLAG); }
            set
            {
                SetBoolean(Names.PROGRAM_FLAG, value);
                if (value)
                {
                    SetBoolean(Names.DISTANCE_FLAG, false);
                    SetBoolean(Names.TIME_FLAG, false);
                    SetBoolean(Names.EXTERNAL_FLAG, false);
                }
            }
        }

        /// <summary>
        /// Completes the four-way exclusion; assigning false here never switches another flag back
        /// on.
        /// </summary>
        public bool EXTERNAL_FLAG
        {
            get { return GetBoolean(Names.EXTERNAL_FLAG); }
            set
            {
                SetBoolean(Names.EXTERNAL_FLAG, value);
                if (value)
                {
                    SetBoolean(Names.DISTANCE_FLAG, false);
                    SetBoolean(Names.TIME_FLAG, false);
                    SetBoolean(Names.PROGRAM_FLAG, false);
                }
            }
        }

        /// <summary>
        /// Non-negative only, through SetUDouble; InitRadFile fills it only when the trigger type
        /// is 0.
        /// </summary>
        public double TIME_INTERVAL
        {
            get { return GetDouble(Names.TIME_INTERVAL); }
            set { SetUDouble(Names.TIME_INTERVAL, value); }
        }
            
        /// <summary>
        /// Non-negative only; InitRadFile fills it only when the trigger type is 1.
        /// </summary>
        public double DISTANCE_INTERVAL
        {
            get { return GetDouble(Names.DISTANCE_INTERVAL); }
            set { SetUDouble(Names.DISTANCE_INTERVAL, value); }
        }

        public string OPERATOR
        {
            get { return GetString(Names.OPERATOR); }
            set { SetString(Names.OPERATOR, value); }
        }

        public string CUSTOMER
        {
            get { return GetString(Names.CUSTOMER); }
            set { SetString(Names.CUSTOMER, value); }
        }

        public string SITE
        {
            get { return GetString(Names.SITE); }
            set { SetString(Names.SITE, value); }
        }

        public string ANTENNAS
        {
            get { return GetString(Names.ANTENNAS); }
            set { SetString(Names.ANTENNAS, value); }
        }

        public string ANTENNA_ORIENTATION
        {
            get { return GetString(Names.ANTENNA_ORIENTATION); }
            set { SetString(Names.ANTENNA_ORIENTATION, value); }
        }

        /// <summary>
        /// Rejects negatives; InitRadFile derives it from an antenna property divided by 1000.
        /// </summary>
        public double ANTENNA_SEPARATION
        {
            get { return GetDouble(Names.ANTENNA_SEPARATION); }
            set { SetUDouble(Names.ANTENNA_SEPARATION, value); }
        }

        public string COMMENT
        {
            get { return GetString(Names.COMMENT); }
            set { SetString(Names.COMMENT, value); }
        }

        /// <summary>
        /// Rejects negatives; InitRadFile derives it from the sample count and FREQUENCY.
        /// </summary>
        public double TIMEWINDOW
        {
            get { return GetDouble(Names.TIMEWINDOW); }
            set { SetUDouble(Names.TIMEWINDOW, value); }
        }

        public uint STACKS
        {
            get { return GetUint(Names.STACKS); }
            set { SetUint(Names.STACKS, value); }
        }

        public uint STACK_EXPONENT
        {
            get { return GetUint(Names.STACK_EXPONENT); }
            set { SetUint(Names.STACK_EXPONENT, value); }
        }

        /// <summary>
        /// Checks for negatives itself and then stores through SetDouble, giving the same effect as
        /// SetUDouble.
        /// </summary>
        public double STACKING_TIME
        {
            get { return GetDouble(Names.STACKING_TIME); }
            set
            {
                if (value < 0.0) throw new ArgumentOutOfRangeException();
                SetDouble(Names.STACKING_TIME, value);
            }
        }

        public uint LAST_TRACE
        {
            get { return GetUint(Names.LAST_TRACE); }
            set { SetUint(Names.LAST_TRACE, value); }
        }

        /// <summary>
        /// Signed, unlike the interval fields, so negative positions are stored as given.
        /// </summary>
        public double STOP_POSITION
        {
            get { return GetDouble(Names.STOP_POSITION); }
            set { SetDouble(Names.STOP_POSITION, value); }
        }

        /// <summary>
        /// Rejects negatives; InitRadFile sets it to the reciprocal of FREQUENCY.
        /// </summary>
        public double SYSTEM_CALIBRATION
        {
            get { return GetDouble(Names.SYSTEM_CALIBRATION); }
            set { SetUDouble(Names.SYSTEM_CALIBRATION, value); }
        }

        public double START_POSITION
        {
            get { return GetDouble(Names.START_POSITION); }
            set { SetDouble(Names.START_POSITION, value); }
        }

        /// <summary>
        /// Second exclusive group of three flags: short, intermediate and long. Setting one true
        /// clears the other two; setting one false clears nothing else.
        /// </summary>
        public bool SHORT_FLAG
        {
            get { return GetBoolean(Names.SHORT_FLAG); }
            set
            {
                SetBoolean(Names.SHORT_FLAG, value);
                if (value)
                {
                    SetBoolean(Names.INTERMEDIATE_FLAG, false);
                    SetBoolean(Names.LONG_FLAG, false);
                }
            }
        }

        /// <summary>
        /// Same three-way exclusion as SHORT_FLAG.
        /// </summary>
        public bool INTERMEDIATE_FLAG
        {
            get { return GetBoolean(Names.INTERMEDIATE_FLAG); }
            set
            {
                SetBoolean(Names.INTERMEDIATE_FLAG, value);
                if (value)
                {
                    SetBoolean(Names.SHORT_FLAG, false);
                    SetBoolean(Names.LONG_FLAG, false);
                }
            }
        }

        /// <summary>
        /// Same three-way exclusion as SHORT_FLAG.
        /// </summary>
        public bool LONG_FLAG
        {
            get { return GetBoolean(Names.LONG_FLAG); }
            set
            {
                SetBoolean(Names.LONG_FLAG, value);
                if (value)
                {
                    SetBoolean(Names.SHORT_FLAG, false);
                    SetBoolean(Names.INTERMEDIATE_FLAG, false);
                }
            }
        }

        /// <summary>
        /// Signed integer fields such as this one read back 0 when the stored text is empty or not
        /// an integer.
        /// </summary>
        public int PREPROCESSING
        {
            get { return GetInt(Names.PREPROCESSING); }
            set { SetInt(Names.PREPROCESSING, value); }
        }
            
        public int HIGH
        {
            get { return GetInt(Names.HIGH); }
            set { SetInt(Names.HIGH, value); }
        }
            
        public int LOW
        {
            get { return GetInt(Names.LOW); }
            set { SetInt(Names.LOW, value); }
        }

        public double FIXED_INCREMENT
        {
            get { return GetDouble(Names.FIXED_INCREMENT); }
            set { SetDouble(Names.FIXED_INCREMENT, value); }
        }
            
        public int FIXED_MOVES_UP
        {
            get { return GetInt(Names.FIXED_MOVES_UP); }
            set { SetInt(Names.FIXED_MOVES_UP, value); }
        }

        public int FIXED_MOVES_DOWN
        {
            get { return GetInt(Names.FIXED_MOVES_DOWN); }
            set { SetInt(Names.FIXED_MOVES_DOWN, value); }
        }

        public double FIXED_POSITION
        {
            get { return GetDouble(Names.FIXED_POSITION); }
            set { SetDouble(Names.FIXED_POSITION, value); }
        }

        /// <summary>
        /// Stored through plain SetDouble, so unlike SYSTEM CALIBRATION it accepts negative values.
        /// </summary>
        public double WHEEL_CALIBRATION
        {
            get { return GetDouble(Names.WHEEL_CALIBRATION); }
            set { SetDouble(Names.WHEEL_CALIBRATION, value); }
        }
            
        /// <summary>
        /// Not part of any exclusive group; stored as 1 or 0 like the other flags.
        /// </summary>
        public bool POSITIVE_DIRECTION
        {
            get { return GetBoolean(Names.POSITIVE_DIRECTION); }
            set { SetBoolean(Names.POSITIVE_DIRECTION, value); }
        }

        public string ANTENNA_ID
        {
            get { return GetString(Names.ANTENNA_ID); }
            set { SetString(Names.ANTENNA_ID, value); }
        }

        public string ANTENNA_FW
        {
            get { return GetString(Names.ANTENNA_FW); }
            set { SetString(Names.ANTENNA_FW, value); }
        }

        public string CONTROLLER_ID
        {
            get { return GetString(Names.CONTROLLER_ID); }
            set { SetString(Names.CONTROLLER_ID, value); }
        }

        /// <summary>
        /// Only field with a non-zero default: empty or non-numeric text reads as -1, so a fresh
        /// instance reports -1 until a value is set.
        /// </summary>
        public int POSITION_TYPE
        {
            get { return GetInt(Names.POSITION_TYPE, -1); }
            set { SetInt(Names.POSITION_TYPE, value); }
        }

        /// <summary>
        /// Kept as text; InitRadFile stores whatever the global offset's ToString produces.
        /// </summary>
        public string GPS_OFFSET
        {
            get { return GetString(Names.GPS_OFFSET); }
            set { SetString(Names.GPS_OFFSET, value); }
        }

        public string PROJECT_ID
        {
            get { return GetString(Names.PROJECT_ID); }
            set { SetString(Names.PROJECT_ID, value); }
        }

        public string PROFILE_ID
        {
            get { return GetString(Names.PROFILE_ID); }
            set { SetString(Names.PROFILE_ID, value); }
        }

        /// <summary>
        /// Free text here; InitRadFile writes a UTC sortable timestamp with a trailing Z, and
        /// ReadRadFile treats this key on the whole line because that timestamp contains colons.
        /// </summary>
        public string CREATE_DATE
        {
            get { return GetString(Names.CREATE_DATE); }
            set { SetString(Names.CREATE_DATE, value); }
        }
            
        /// <summary>
        /// Accepts only SI or IMP after trimming but stores the untrimmed value, so " IMP " is kept
        /// with its spaces; a null value fails at Trim with NullReferenceException rather than
        /// ArgumentOutOfRangeException.
        /// </summary>
        public string UNITS
        {
            get { return GetString(Names.UNITS); }
            set
            {
                if (!"SI".Equals(value.Trim()) && !"IMP".Equals(value.Trim())) throw new ArgumentOutOfRangeException();
                SetString(Names.UNITS, value);
            }
        }

        /// <summary>
        /// Exact, case-sensitive match against m, cm, feet or inch with no trimming; null, "M" or "
        /// m" all throw ArgumentOutOfRangeException.
        /// </summary>
        public string DEPTH_UNITS
        {
            get { return GetString(Names.DEPTH_UNITS); }
            set
            {
                if (!"m".Equals(value) && !"cm".Equals(value) && !"feet".Equals(value) && !"inch".Equals(value))
                    throw new ArgumentOutOfRangeException();
                SetString(Names.DEPTH_UNITS, value);
            }
        }
        
        /// <summary>
        /// Same four values as DEPTH_UNITS, checked the same way.
        /// </summary>
        public string LENGTH_UNITS
        {
            get { return GetString(Names.LENGTH_UNITS); }
            set
            {
                if (!"m".Equals(value) && !"cm".Equals(value) && !"feet".Equals(value) && !"inch".Equals(value))
                    throw new ArgumentOutOfRangeException();
                SetString(Names.LENGTH_UNITS, value);
            }
        }
            
        /// <summary>
        /// UNITS, DEPTH UNITS, LENGTH UNITS and MATERIAL have no branch in ReadRadFile and no line
        /// in WriteRadLines, so they live only in memory and reach callers through the properties,
        /// GetRaw or GetAll.
        /// </summary>
        public string MATERIAL
        {
            get { return GetString(Names.MATERIAL); }
            set { SetString(Names.MATERIAL, value); }
        }

        /// <summary>
        /// A missing key and unparsable text both give the default; int.TryParse uses the current
        /// culture, so spaces around the digits and a leading sign are accepted but "3.0" is not.
        /// </summary>
        int GetInt(Names key, int defaultValue)
        {
            var name = GetName(key);
            if (!data.TryGetValue(name, out string value))
                return defaultValue;
            if (!int.TryParse(value, out int i))
                return defaultValue;
            return i;
        }

        /// <summary>
        /// Default of 0, used by every int property except POSITION TYPE.
        /// </summary>
        int GetInt(Names key)
        {
            return GetInt(key, 0);
        }

        /// <summary>
        /// Returns 0 for missing, empty or unparsable text, including a negative number such as
        /// "-1" that uint cannot hold.
        /// </summary>
        uint GetUint(Names key)
        {
            var name = GetName(key);
            if (!data.TryGetValue(name, out string value))
                return 0;
            if (!uint.TryParse(value, out uint i))
                return 0;
            return i;
        }

        /// <summary>
        /// Parses with the current culture, matching the current-culture ToString used by SetDouble
        /// and SetUDouble; conversion through the invariant culture happens only in ReadRadFile and
        /// WriteRadLines.
        /// </summary>
        double GetDouble(Names key)
        {
            var name = GetName(key);
            if (!data.TryGetValue(name, out string value))
                return 0.0;
            if (!double.TryParse(value, out double d))
                return 0.0;
            return d;
        }

        /// <summary>
        /// Missing keys read as an empty string; the stored text is returned untrimmed.
        /// </summary>
        string GetString(Names key)
        {
            var name = GetName(key);
            if (!data.TryGetValue(name, out string value))
                return "";
            return value;
        }

        /// <summary>
        /// Only the text 1, after trimming, counts as true; "true", "2" or empty all read as false.
        /// </summary>
        bool GetBoolean(Names key)
        {
            var name = GetName(key);
            if (!data.TryGetValue(name, out string value))
                return false;
            return "1".Equals(value.Trim());
        }

        /// <summary>
        /// Maps an enum member to its file label by swapping underscores for spaces, e.g.
        /// FREQUENCY_STEPS becomes "FREQUENCY STEPS"; these labels are the dictionary keys and must
        /// equal the text before the colon in a file line.
        /// </summary>
        public static string GetName(Names name) => Enum.GetName(typeof(Names), name).Replace('_', ' ');

        /// <summary>
        /// Formats with the current culture; unsigned values have no sign or separators, so the
        /// text reads back through GetUint unchanged.
        /// </summary>
        void SetUint(Names key, uint value)
        {
            var name = GetName(key);
            data[name] = value.ToString();
        }

        /// <summary>
        /// Guard for fields that must not be negative; the check runs before the write, so a
        /// rejected value leaves the stored text as it was.
        /// </summary>
        void SetUDouble(Names key, double value)
        {
            if (value < 0.0) throw new ArgumentOutOfRangeException();
            var name = GetName(key);
            data[name] = value.ToString();
        }

        /// <summary>
        /// Stores flags as the text 1 or 0 through SetUint, the same form GetBoolean expects and
        /// WriteRadLines emits.
        /// </summary>
        void SetBoolean(Names key, bool value)
        {
            if (value)
                SetUint(key, 1);
            else
                SetUint(key, 0);
        }

        void SetInt(Names key, int value)
        {
            var name = GetName(key);
            data[name] = value.ToString();
        }

        void SetDouble(Names key, double value)
        {
            var name = GetName(key);
            data[name] = value.ToString();
        }

        /// <summary>
        /// Null is turned into an empty string, so text fields set through this path never hold
        /// null.
        /// </summary>
        void SetString(Names key, string value)
        {
            if (value == null) value = "";
            var name = GetName(key);
            data[name] = value;
        }

        /// <summary>
        /// Takes a label with spaces, as GetName produces, not an enum name; for an unknown key
        /// TryGetValue overwrites value with null, so the result is null rather than the initial
        /// empty string.
        /// </summary>
        public string GetRaw(string key)
        {
            string value = "";
            data.TryGetValue(key, out value);
            return value;
        }

        /// <summary>
        /// Writes any key and value with no checks, bypassing the exclusion rules and range guards
        /// of the typed setters; a key equal to a label replaces that field's text.
        /// </summary>
        public void SetRaw(string key, string value)
        {
            data[key] = value;
        }

        /// <summary>
        /// Returns a new dictionary, so adding or removing entries in the result leaves this
        /// instance unchanged.
        /// </summary>
        public Dictionary<string, string> GetAll()
        {
            return new Dictionary<string, string>(data);
        }

        /// <summary>
        /// Builds a header from antenna properties plus process-wide Globals; any exception,
        /// including a negative value hitting a SetUDouble guard, is swallowed and null is
        /// returned, so callers must check for null.
        /// </summary>
        public static RadFile InitRadFile(Services.Cu4ComLib.AntennaProp props)
        {
            RadFile rad = new RadFile();
            try
            {
                // idx stays 0, so STOP POSITION ends up 0 in each trigger branch (0 times the
                // interval, or 0 itself).
                int idx = 0;
                rad.SAMPLES = props.filesamples;
                // Example: adc_freq 20000 and runs 4 give 20000 / 1000.0 * 4 = 80.
                rad.FREQUENCY = props.adc_freq / 1000.0 * props.runs;
                rad.FREQUENCY_STEPS = 1;
                rad.SIGNAL_POSITION = props.signalPosition;
                // Trigger types 0, 1 and 2 select the time, distance or program flag; any other
                // value leaves all four trigger flags as empty text, which reads as false.
                if (props.trigType == 0)
                {
                    rad.TIME_FLAG = true;
                    rad.TIME_INTERVAL = props.timeInterval;
                    rad.STOP_POSITION = idx * props.timeInterval;
                }
                else if (props.trigType == 1)
                {
                    rad.DISTANCE_FLAG = true;
                    rad.DISTANCE_INTERVAL = props.distInterval;
                    rad.STOP_POSITION = idx * props.distInterval;
                }
                else if (props.trigType == 2)
                {
                    rad.PROGRAM_FLAG = true;
                    rad.STOP_POSITION = idx;
                }
                var antmodel = AntennaModels.GetAntennaModel(props.model, props.type);
                // Joins the model name, the antenna id and the low 16 bits of mcu; e.g. an mcu of
                // 0x12345 masks to 0x2345 and prints as 2345, in uppercase hex with no prefix.
                rad.ANTENNAS = antmodel + " " + props.antennaid.ToString() + " " + (props.mcu & 0xFFFF).ToString("X");
                // The division runs in float before widening to double; e.g. 500 becomes 0.5.
                rad.ANTENNA_SEPARATION = (float)props.antennaSeparation / 1000.0f;
                rad.COMMENT = "";
                // Needs FREQUENCY to be set first; e.g. 512 samples at FREQUENCY 80 give 1000 *
                // 6.4 = 6400. A FREQUENCY of 0 yields infinity or NaN here and in SYSTEM
                // CALIBRATION rather than an exception, since the division is in double and
                // neither value is below zero.
                rad.TIMEWINDOW = 1000 * (props.filesamples / rad.FREQUENCY);
                rad.STACKS = props.nstacks;
                rad.LAST_TRACE = 0;
                // With FREQUENCY 80 this is 1.0 / 80 = 0.0125.
                rad.SYSTEM_CALIBRATION = 1.0 / rad.FREQUENCY;
                rad.POSITION_TYPE = (int)Globals.PositioningSetting;
                rad.GPS_OFFSET = Globals.GpsOffset.ToString();
                rad.ANTENNA_ID = props.antennaid.ToString();
                // Same low 16 bits in hex as the last part of ANTENNAS.
                rad.ANTENNA_FW = (props.mcu & 0xFFFF).ToString("X");
                rad.CONTROLLER_ID = $"{Globals.AppName} {Globals.AppVersion} {Globals.MonitorID}";
                rad.PROJECT_ID = Globals.ProjectID;
                rad.PROFILE_ID = Globals.ProfileID;
                // The "s" format gives a sortable timestamp without a zone, so Z is appended to
                // mark it as UTC.
                rad.CREATE_DATE = System.DateTime.UtcNow.ToString("s") + "Z";
            }
            catch (Exception)
            {
                rad = null;
            }
            return rad;
        }

        /// <summary>
        /// Parses a text file of LABEL: value lines into a new instance, skipping lines whose label
        /// is unknown; any exception (missing file, bad number, negative value for a guarded field,
        /// a known label with no colon) discards the partial result and returns null.
        /// </summary>
        public static RadFile ReadRadFile(string radFilePath)
        {
            RadFile rad = new RadFile();
            string line;

            try
            {
                using (StreamReader sr = new StreamReader(radFilePath))
                {
                    do
                    {
                        // Read a line from file
                        line = sr.ReadLine();

                        if (line != null)
                        {
                            // Splits on every colon and uses only pieces 0 and 1, so a value is
                            // cut at its first colon: "COMMENT: a:b" yields a. The label must
                            // match exactly, with the same case and no leading spaces. Empty
                            // lines, which the writer's extra \r can produce when the newline is
                            // \r\n, match no label and are skipped.
                            string[] directives = line.Split(':');
                            if (GetName(Names.SAMPLES).Equals(directives[0]))
                            {
                                // Integer conversions throw FormatException or OverflowException
                                // on bad text, which ends the read with null; Convert.ToUInt32
                                // also throws for negative numbers.
                                rad.SAMPLES = Convert.ToUInt32(directives[1].Trim());
                            }
                            else if (GetName(Names.FREQUENCY).Equals(directives[0]))
                            {
                                // Doubles are parsed with the invariant culture they are written in.
                                rad.FREQUENCY = Convert.ToDouble(directives[1].Trim(), CultureInfo.InvariantCulture);
                            }
                            else if (GetName(Names.FREQUENCY_STEPS).Equals(directives[0]))
                            {
                                rad.FREQUENCY_STEPS = Convert.ToUInt32(directives[1].Trim());
                            }
                            else if (GetName(Names.SIGNAL_POSITION).Equals(directives[0]))
                            {
                                rad.SIGNAL_POSITION = Convert.ToDouble(directives[1].Trim(), CultureInfo.InvariantCulture);
                            }
                            else if (GetName(Names.RAW_SIGNAL_POSITION).Equals(directives[0]))
                            {
                                rad.RAW_SIGNAL_POSITION = Convert.ToDouble(directives[1].Trim(), CultureInfo.InvariantCulture);
                            }
                            else if (GetName(Names.DISTANCE_FLAG).Equals(directives[0]))
                            {
                                // Trigger flags are applied in file order through the exclusive
                                // setters, so if two lines hold 1 the later one wins: DISTANCE
                                // FLAG: 1 then TIME FLAG: 1 leaves only TIME set. A 0 line clears
                                // only its own flag and never restores one cleared earlier.
                                rad.DISTANCE_FLAG = "1".Equals(directives[1].Trim());
                            }
                            else if (GetName(Names.TIME_FLAG).Equals(directives[0]))
                            {
                                rad.TIME_FLAG = "1".Equals(directives[1].Trim());
                            }
                            else if (GetName(Names.PROGRAM_FLAG).Equals(directives[0]))
                            {
                                rad.PROGRAM_FLAG = "1".Equals(directives[1].Trim());
                            }
                            else if (GetName(Names.EXTERNAL_FLAG).Equals(directives[0]))
                            {
                                rad.EXTERNAL_FLAG = "1".Equals(directives[1].Trim());
                            }
                            else if (GetName(Names.TIME_INTERVAL).Equals(directives[0]))
                            {
                                rad.TIME_INTERVAL = Convert.ToDouble(directives[1].Trim(), CultureInfo.InvariantCulture);
                            }
                            else if (GetName(Names.DISTANCE_INTERVAL).Equals(directives[0]))
                            {
                                rad.DISTANCE_INTERVAL = Convert.ToDouble(directives[1].Trim(), CultureInfo.InvariantCulture);
                            }
                            else if (GetName(Names.OPERATOR).Equals(directives[0]))
                            {
                                rad.OPERATOR = directives[1].Trim();
                            }
                            else if (GetName(Names.CUSTOMER).Equals(directives[0]))
                            {
                                rad.CUSTOMER = directives[1].Trim();
                            }
                            else if (GetName(Names.SITE).Equals(directives[0]))
                            {
                                rad.SITE = directives[1].Trim();
                            }
                            else if (GetName(Names.ANTENNAS).Equals(directives[0]))
                            {
                                rad.ANTENNAS = directives[1].Trim();
                            }
                            else if (GetName(Names.ANTENNA_ORIENTATION).Equals(directives[0]))
                            {
                                rad.ANTENNA_ORIENTATION = directives[1].Trim();
                            }
                            else if (GetName(Names.ANTENNA_SEPARATION).Equals(directives[0]))
                            {
                                // Goes through the non-negative guard, so a negative separation in
                                // the file makes the whole read return null.
                                rad.ANTENNA_SEPARATION = Convert.ToDouble(directives[1].Trim(), CultureInfo.InvariantCulture);
                            }
                            else if (GetName(Names.COMMENT).Equals(directives[0]))
                            {
                                rad.COMMENT = directives[1].Trim();
                            }
                            else if (GetName(Names.TIMEWINDOW).Equals(directives[0]))
                            {
                                rad.TIMEWINDOW = Convert.ToDouble(directives[1].Trim(), CultureInfo.InvariantCulture);
                            }
                            else if (GetName(Names.STACKS).Equals(directives[0]))
                            {
                                rad.STACKS = Convert.ToUInt32(directives[1].Trim());
                            }
                            else if (GetName(Names.STACK_EXPONENT).Equals(directives[0]))
                            {
                                rad.STACK_EXPONENT = Convert.ToUInt32(directives[1].Trim());
                            }
                            else if (GetName(Names.STACKING_TIME).Equals(directives[0]))
                            {
                                rad.STACKING_TIME = Convert.ToDouble(directives[1].Trim(), CultureInfo.InvariantCulture);
                            }
                            else if (GetName(Names.LAST_TRACE).Equals(directives[0]))
                            {
                                rad.LAST_TRACE = Convert.ToUInt32(directives[1].Trim());
                            }
                            else if (GetName(Names.STOP_POSITION).Equals(directives[0]))
                            {
                                rad.STOP_POSITION = Convert.ToDouble(directives[1].Trim(), CultureInfo.InvariantCulture);
                            }
                            else if (GetName(Names.SYSTEM_CALIBRATION).Equals(directives[0]))
                            {
                                rad.SYSTEM_CALIBRATION = Convert.ToDouble(directives[1].Trim(), CultureInfo.InvariantCulture);
                            }
                            else if (GetName(Names.START_POSITION).Equals(directives[0]))
                            {
                                rad.START_POSITION = Convert.ToDouble(directives[1].Trim(), CultureInfo.InvariantCulture);
                            }
                            else if (GetName(Names.SHORT_FLAG).Equals(directives[0]))
                            {
                                // Size flags follow the same later-line-wins rule as the trigger
                                // flags.
                                rad.SHORT_FLAG = "1".Equals(directives[1].Trim());
                            }
                            else if (GetName(Names.INTERMEDIATE_FLAG).Equals(directives[0]))
                            {
                                rad.INTERMEDIATE_FLAG = "1".Equals(directives[1].Trim());
                            }
                            else if (GetName(Names.LONG_FLAG).Equals(directives[0]))
                            {
                                rad.LONG_FLAG = "1".Equals(directives[1].Trim());
                            }
                            else if (GetName(Names.PREPROCESSING).Equals(directives[0]))
                            {
                                rad.PREPROCESSING = Convert.ToInt32(directives[1].Trim());
                            }
                            else if (GetName(Names.HIGH).Equals(directives[0]))
                            {
                                rad.HIGH = Convert.ToInt32(directives[1].Trim());
                            }
                            else if (GetName(Names.LOW).Equals(directives[0]))
                            {
                                rad.LOW = Convert.ToInt32(directives[1].Trim());
                            }
                            else if (GetName(Names.FIXED_INCREMENT).Equals(directives[0]))
                            {
                                rad.FIXED_INCREMENT = Convert.ToDouble(directives[1].Trim(), CultureInfo.InvariantCulture);
                            }
                            else if (GetName(Names.FIXED_MOVES_UP).Equals(directives[0]))
                            {
                                rad.FIXED_MOVES_UP = Convert.ToInt32(directives[1].Trim());
                            }
                            else if (GetName(Names.FIXED_MOVES_DOWN).Equals(directives[0]))
                            {
                                rad.FIXED_MOVES_DOWN = Convert.ToInt32(directives[1].Trim());
                            }
                            else if (GetName(Names.FIXED_POSITION).Equals(directives[0]))
                            {
                                rad.FIXED_POSITION = Convert.ToDouble(directives[1].Trim(), CultureInfo.InvariantCulture);
                            }
                            else if (GetName(Names.WHEEL_CALIBRATION).Equals(directives[0]))
                            {
                                rad.WHEEL_CALIBRATION = Convert.ToDouble(directives[1].Trim(), CultureInfo.InvariantCulture);
                            }
                            else if (GetName(Names.POSITIVE_DIRECTION).Equals(directives[0]))
                            {
                                rad.POSITIVE_DIRECTION = "1".Equals(directives[1].Trim());
                            }
                            else if (GetName(Names.POSITION_TYPE).Equals(directives[0]))
                            {
                                // An explicit value here replaces the -1 default.
                                rad.POSITION_TYPE = Convert.ToInt32(directives[1].Trim());
                            }
                            else if (GetName(Names.GPS_OFFSET).Equals(directives[0]))
                            {
                                rad.GPS_OFFSET = directives[1].Trim();
                            }
                            else if (GetName(Names.ANTENNA_ID).Equals(directives[0]))
                            {
                                rad.ANTENNA_ID = directives[1].Trim();
                            }
                            else if (GetName(Names.ANTENNA_FW).Equals(directives[0]))
                            {
                                rad.ANTENNA_FW = directives[1].Trim();
                            }
                            else if (GetName(Names.CONTROLLER_ID).Equals(directives[0]))
                            {
                                rad.CONTROLLER_ID = directives[1].Trim();
                            }
                            else if (GetName(Names.PROJECT_ID).Equals(directives[0]))
                            {
                                rad.PROJECT_ID = directives[1].Trim();
                            }
                            else if (GetName(Names.PROFILE_ID).Equals(directives[0]))
                            {
                                rad.PROFILE_ID = directives[1].Trim();
                            }
                            else if (GetName(Names.CREATE_DATE).Equals(directives[0]))
                            {
                                // Works on the whole line instead of directives[1] because the
                                // timestamp InitRadFile writes has colons in its time part, and
                                // removing the prefix keeps them; the prefix is removed only when
                                // the colon is followed by exactly one space.
                                rad.CREATE_DATE = line.Replace("CREATE DATE: ", "").Trim();
                            }
                        }
                    } while (line != null);

                    // close the sr
                    sr.Close();
                }
            }
            catch (Exception)
            {
                // A failure anywhere, even on the last line, drops every field read so far.
                rad = null;
            }

            return rad;
        }

        /// <summary>
        /// Writes every field the reader knows, one LABEL: value line each in a fixed order, then
        /// flushes; it neither opens nor closes the writer, which stays with the caller. Each line
        /// gets an added \r before WriteLine's own newline.
        /// </summary>
        public static void WriteRadLines(StreamWriter streamWriter, RadFile rad) {
            // Integers use plain interpolation; only doubles need the invariant culture, so that
            // the decimal separator is always a dot, as ReadRadFile expects.
            streamWriter.WriteLine($"SAMPLES: {rad.SAMPLES}" + "\r");
            // Doubles are written with the invariant culture, as the reader parses them.
            streamWriter.WriteLine($"FREQUENCY: {rad.FREQUENCY.ToString(CultureInfo.InvariantCulture)}" + "\r");
            streamWriter.WriteLine($"FREQUENCY STEPS: {rad.FREQUENCY_STEPS}" + "\r");
            streamWriter.WriteLine($"SIGNAL POSITION: {rad.SIGNAL_POSITION.ToString(CultureInfo.InvariantCulture)}" + "\r");
            streamWriter.WriteLine($"RAW SIGNAL POSITION: {rad.RAW_SIGNAL_POSITION.ToString(CultureInfo.InvariantCulture)}" + "\r");
            // Flags go out as 1 or 0; 1 is the only text the reader takes as true.
            streamWriter.WriteLine($"DISTANCE FLAG: {(rad.DISTANCE_FLAG ? 1 : 0)}" + "\r");
            streamWriter.WriteLine($"TIME FLAG: {(rad.TIME_FLAG? 1 : 0)}" + "\r");
            streamWriter.WriteLine($"PROGRAM FLAG: {(rad.PROGRAM_FLAG ? 1 : 0)}" + "\r");
            streamWriter.WriteLine($"EXTERNAL FLAG: {(rad.EXTERNAL_FLAG ? 1 : 0)}" + "\r");
            streamWriter.WriteLine($"TIME INTERVAL: {rad.TIME_INTERVAL.ToString(CultureInfo.InvariantCulture)}" + "\r");
            streamWriter.WriteLine($"DISTANCE INTERVAL: {rad.DISTANCE_INTERVAL.ToString(CultureInfo.InvariantCulture)}" + "\r");
            streamWriter.WriteLine($"OPERATOR: {rad.OPERATOR}" + "\r");
            streamWriter.WriteLine($"CUSTOMER: {rad.CUSTOMER}" + "\r");
            streamWriter.WriteLine($"SITE: {rad.SITE}" + "\r");
            streamWriter.WriteLine($"ANTENNAS: {rad.ANTENNAS}" + "\r");
            streamWriter.WriteLine($"ANTENNA ORIENTATION: {rad.ANTENNA_ORIENTATION}" + "\r");
            streamWriter.WriteLine($"ANTENNA SEPARATION: {rad.ANTENNA_SEPARATION.ToString(CultureInfo.InvariantCulture)}" + "\r");
            // Text fields are written unchanged; the reader keeps text only up to a next colon and
            // reads one line per field, so values with colons or line breaks do not come back
            // intact.
            streamWriter.WriteLine($"COMMENT: {rad.COMMENT}" + "\r");
            streamWriter.WriteLine($"TIMEWINDOW: {rad.TIMEWINDOW.ToString(CultureInfo.InvariantCulture)}" + "\r");
            streamWriter.WriteLine($"STACKS: {rad.STACKS}" + "\r");
            streamWriter.WriteLine($"STACK EXPONENT: {rad.STACK_EXPONENT}" + "\r");
            streamWriter.WriteLine($"STACKING TIME: {rad.STACKING_TIME.ToString(CultureInfo.InvariantCulture)}" + "\r");
            streamWriter.WriteLine($"LAST TRACE: {rad.LAST_TRACE}" + "\r");
            streamWriter.WriteLine($"STOP POSITION: {rad.STOP_POSITION.ToString(CultureInfo.InvariantCulture)}" + "\r");
            streamWriter.WriteLine($"SYSTEM CALIBRATION: {rad.SYSTEM_CALIBRATION.ToString(CultureInfo.InvariantCulture)}" + "\r");
            streamWriter.WriteLine($"START POSITION: {rad.START_POSITION.ToString(CultureInfo.InvariantCulture)}" + "\r");
            streamWriter.WriteLine($"SHORT FLAG: {(rad.SHORT_FLAG ? 1 : 0)}" + "\r");
            streamWriter.WriteLine($"INTERMEDIATE FLAG: {(rad.INTERMEDIATE_FLAG ? 1 : 0)}" + "\r");
            streamWriter.WriteLine($"LONG FLAG: {(rad.LONG_FLAG ? 1 : 0)}" + "\r");
            streamWriter.WriteLine($"PREPROCESSING: {rad.PREPROCESSING}" + "\r");
            streamWriter.WriteLine($"HIGH: {rad.HIGH}" + "\r");
            streamWriter.WriteLine($"LOW: {rad.LOW}" + "\r");
            streamWriter.WriteLine($"FIXED INCREMENT: {rad.FIXED_INCREMENT.ToString(CultureInfo.InvariantCulture)}" + "\r");
            streamWriter.WriteLine($"FIXED MOVES UP: {rad.FIXED_MOVES_UP}" + "\r");
            streamWriter.WriteLine($"FIXED MOVES DOWN: {rad.FIXED_MOVES_DOWN}" + "\r");
            streamWriter.WriteLine($"FIXED POSITION: {rad.FIXED_POSITION.ToString(CultureInfo.InvariantCulture)}" + "\r");
            streamWriter.WriteLine($"WHEEL CALIBRATION: {rad.WHEEL_CALIBRATION.ToString(CultureInfo.InvariantCulture)}" + "\r");
            streamWriter.WriteLine($"POSITIVE DIRECTION: {(rad.POSITIVE_DIRECTION ? 1 : 0)}" + "\r");
            // Written even when it still holds the -1 default.
            streamWriter.WriteLine($"POSITION TYPE: {rad.POSITION_TYPE}" + "\r");
            streamWriter.WriteLine($"GPS OFFSET: {rad.GPS_OFFSET}" + "\r");
            streamWriter.WriteLine($"ANTENNA ID: {rad.ANTENNA_ID}" + "\r");
            streamWriter.WriteLine($"ANTENNA FW: {rad.ANTENNA_FW}" + "\r");
            streamWriter.WriteLine($"CONTROLLER ID: {rad.CONTROLLER_ID}" + "\r");
            streamWriter.WriteLine($"PROJECT ID: {rad.PROJECT_ID}" + "\r");
            streamWriter.WriteLine($"PROFILE ID: {rad.PROFILE_ID}" + "\r");
            // The timestamp's colons here are why the reader handles this label on the whole line.
            streamWriter.WriteLine($"CREATE DATE: {rad.CREATE_DATE}" + "\r");
            // Pushes buffered output to the stream without closing it.
            streamWriter.Flush();
        }
        /// <summary>
        /// The constructor iterates these members to create the dictionary keys, and GetName turns
        /// each into its label; member order affects neither the keys nor the file, whose order is
        /// fixed by WriteRadLines. Adding a member creates a key but no reader branch or writer
        /// line.
        /// </summary>
        public enum Names
        {
            SAMPLES, FREQUENCY, FREQUENCY_STEPS, SIGNAL_POSITION, RAW_SIGNAL_POSITION, TIME_FLAG,
            PROGRAM_FLAG, EXTERNAL_FLAG, TIME_INTERVAL, DISTANCE_INTERVAL, OPERATOR, CUSTOMER, SITE,
            ANTENNAS, ANTENNA_ORIENTATION, ANTENNA_SEPARATION, COMMENT, TIMEWINDOW, STACKS, STACK_EXPONENT,
            STACKING_TIME, LAST_TRACE, STOP_POSITION, SYSTEM_CALIBRATION, START_POSITION, SHORT_FLAG, INTERMEDIATE_FLAG,
            LONG_FLAG, PREPROCESSING, HIGH, LOW, FIXED_INCREMENT, FIXED_MOVES_UP, FIXED_MOVES_DOWN, FIXED_POSITION,
            WHEEL_CALIBRATION, POSITIVE_DIRECTION, UNITS, DEPTH_UNITS, LENGTH_UNITS, MATERIAL, DISTANCE_FLAG, POSITION_TYPE,
            GPS_OFFSET, ANTENNA_ID, ANTENNA_FW, CONTROLLER_ID, PROJECT_ID, PROFILE_ID, CREATE_DATE
        };
    }


}
