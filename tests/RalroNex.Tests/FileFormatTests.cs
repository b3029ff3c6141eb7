/*
 * Writes a .rad radar header and reads it back, and reads .cor position rows, all through the
 * app's own RadFile and CorFileItems classes. xUnit builds a new instance for each test, so each
 * test gets its own temporary folder. Tests change the process-wide culture and Globals.GpsOffset;
 * the values captured in the field initialisers are put back in Dispose. The readers are checked
 * for the values they keep, the lines they skip and the input that makes them return null for the
 * whole file.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using RalroNex.Models;
using RalroNex.Services;
using RalroNex.Services.Utils;
using RalroNex.Utils;
using Xunit;

namespace RalroNex.Tests
{
    /// <summary>
    /// The .rad header and the .cor position rows, written and read back through the app's classes.
    /// </summary>
    public class FileFormatTests : IDisposable
    {
        /// <summary>
        /// Made unique per instance so parallel or leftover runs never share files; Dispose deletes
        /// it recursively.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "ralronex-files-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Captured before any test changes CurrentCulture, so Dispose can restore the culture for
        /// later tests on this thread.
        /// </summary>
        private readonly CultureInfo _culture = CultureInfo.CurrentCulture;
        private readonly Geometry _gpsOffset = Globals.GpsOffset;

        public FileFormatTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            // Restoring before the delete means a failing delete still leaves culture and offset
            // as they were.
            CultureInfo.CurrentCulture = _culture;
            Globals.GpsOffset = _gpsOffset;
            Directory.Delete(_dir, true);
        }

        private string WriteFile(string name, params string[] lines)
        {
            string path = Path.Combine(_dir, name);
            File.WriteAllLines(path, lines);
            return path;
        }

        // The header the measurement writes from the antenna settings, read back on a device whose
        // locale writes a decimal point or a decimal comma.
        [Theory]
        [InlineData(".")]
        [InlineData(",")]
        public void RadHeaderFromAntennaSettingsIsReadBackAsWritten(string decimalSeparator)
        {
            // A clone of the invariant culture with only the decimal separator changed, so the
            // round trip is tested with a "," writer and reader as well as ".".
            var culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            culture.NumberFormat.NumberDecimalSeparator = decimalSeparator;
            CultureInfo.CurrentCulture = culture;
            // Non-zero, mixed-sign offsets with fractions, so a dropped sign or a truncated
            // decimal shows up after Decode.
            Globals.GpsOffset = new Geometry { XPos = 0.15f, YPos = -0.3f, ZPos = 1.25f };
            var props = new Cu4ComLib.AntennaProp
            {
                model = (uint)AntennaModels.AntennaModelType.GX, type = (uint)AntennaModels.GxType.GX450,
                antennaid = 123, mcu = 0x12340A05, adc_freq = 4000, runs = 5, filesamples = 512, nstacks = 4,
                signalPosition = 30, trigType = 1, distInterval = 0.05, antennaSeparation = 300,
            };

            // The expected 25600 equals 512 samples / 20 × 1000, and SYSTEM_CALIBRATION matches
            // the distInterval given above.
            RadFile rad = RadFile.InitRadFile(props);
            Assert.Equal(20.0, rad.FREQUENCY);
            Assert.Equal(25600.0, rad.TIMEWINDOW, 6);
            Assert.Equal(0.05, rad.SYSTEM_CALIBRATION, 12);
            Assert.Equal("GX450 123 A05", rad.ANTENNAS);
            // With trigType 1 only the distance flag is set; the other three must be false.
            Assert.True(rad.DISTANCE_FLAG && !rad.TIME_FLAG && !rad.PROGRAM_FLAG && !rad.EXTERNAL_FLAG);
            // Set after InitRadFile, so these fields go through the writer and reader like the
            // rest.
            rad.COMMENT = "north side";
            rad.POSITIVE_DIRECTION = true;

            string path = Path.Combine(_dir, "p_r_0001.rad");
            using (var writer = new StreamWriter(path))
            {
                RadFile.WriteRadLines(writer, rad);
            }
            // Reads the same path back with the same culture still set.
            RadFile read = RadFile.ReadRadFile(path);

            Assert.NotNull(read);
            // Keys listed here are left out of the comparison below; every other key read back is
            // compared with the value written unless the written value was empty.
            var notWritten = new[] { RadFile.Names.UNITS, RadFile.Names.DEPTH_UNITS, RadFile.Names.LENGTH_UNITS, RadFile.Names.MATERIAL }
                .Select(RadFile.GetName);
            var written = rad.GetAll();
            foreach (var entry in read.GetAll().Where(e => !notWritten.Contains(e.Key) && written[e.Key] != ""))
            {
                // Compares the strings from GetAll, so formatting differences such as a changed
                // decimal separator fail here with the key in the message.
                Assert.True(written[entry.Key] == entry.Value, $"{entry.Key}: wrote '{written[entry.Key]}', read '{entry.Value}'");
            }
            // The creation date must look like a UTC time string: a trailing Z and colons in the
            // time part.
            Assert.EndsWith("Z", read.CREATE_DATE);
            Assert.Contains(":", read.CREATE_DATE);
            // GPS_OFFSET is stored as one string; Decode splits it back into the three floats set
            // above.
            Geometry offset = Geometry.Decode(read.GPS_OFFSET);
            Assert.Equal((0.15f, -0.3f, 1.25f), (offset.XPos, offset.YPos, offset.ZPos));
        }

        [Fact]
        public void RadReaderKeepsTheLastTriggerFlagAndCutsValuesAtAColon()
        {
            // Trigger flags come in two groups (distance, time, program) and (long, short); in
            // each group the later line set to 1 is the one kept. The comment holds a second
            // colon, and an unknown key is present.
            string path = WriteFile("flags.rad",
                "SAMPLES:  512 ", "DISTANCE FLAG: 1", "TIME FLAG: 1", "PROGRAM FLAG: 0", "LONG FLAG: 1", "SHORT FLAG: 1",
                "COMMENT: pipe: 2 m", "UNKNOWN KEY: 7", "CREATE DATE: 2020-01-02T03:04:05Z");

            RadFile rad = RadFile.ReadRadFile(path);

            // Surrounding spaces around the number are trimmed.
            Assert.Equal(512u, rad.SAMPLES);
            Assert.True(rad.TIME_FLAG);
            Assert.False(rad.DISTANCE_FLAG);
            Assert.True(rad.SHORT_FLAG);
            Assert.False(rad.LONG_FLAG);
            // The value is cut at the next colon, so "pipe: 2 m" becomes "pipe".
            Assert.Equal("pipe", rad.COMMENT);
            // The date keeps its colons, unlike COMMENT.
            Assert.Equal("2020-01-02T03:04:05Z", rad.CREATE_DATE);
            // A header with no position type line gives -1.
            Assert.Equal(-1, rad.POSITION_TYPE);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("SAMPLES")]
        [InlineData("SAMPLES: -1")]
        [InlineData("TIME INTERVAL: -0.5")]
        public void RadReaderRefusesTheWholeHeaderOnABadLine(string badLine)
        {
            // Null stands for a file that does not exist; the other cases add one bad line after a
            // good FREQUENCY line: no colon, a negative sample count, a negative interval.
            string path = badLine == null ? Path.Combine(_dir, "missing.rad") : WriteFile("bad.rad", "FREQUENCY: 20", badLine);

            // One bad line makes the reader return null rather than a partly filled header.
            Assert.Null(RadFile.ReadRadFile(path));
        }

        [Fact]
        public void CorRowsAreReadAndTheLastRowOfEachTimeIsKept()
        {
            // Tab-separated rows: number, date, time, latitude, N/S, longitude, E/W, height, unit,
            // fix level. Rows 1 and 2 share a time; row 4 has too few fields and the last line is
            // empty.
            string path = WriteFile("p_r_0001.cor",
                "1\t2024-05-06\t12:34:56:10\t51.500000000\tN\t-0.120000000\tW\t12.345\tM\t4",
                "2\t2024-05-06\t12:34:56:10\t51.500001000\tN\t-0.120001000\tW\t12.346\tM\t4",
                "3\t2024-05-06\t12:34:57:78\t-33.860000000\tS\t151.210000000\tE\t3.500\tM\t1",
                "4\t2024-05-06\t12:34:58:00\t1.0",
                "");

            CorFileItems cor = CorFileItems.ReadCorFile(path);

            // The short row and the empty line are skipped, not refused, so three rows remain.
            Assert.Equal(3, cor.CorFileItemList.Count);
            CorFileItem last = cor.CorFileItemList[2];
            Assert.Equal(3, last.TraceNo);
            // The last time field is hundredths: "57:78" gives 57 s 780 ms.
            Assert.Equal(new DateTime(2024, 5, 6, 12, 34, 57, 780), last.TraceTime);
            // The signed values are kept as written; the N/S and E/W letters are kept separately.
            Assert.Equal((-33.86, "S", 151.21, "E", 3.5, 1), (last.Latitude, last.LatUnit, last.Longitude, last.LongUnit, last.Height, last.FixLevel));

            // Rows with the same time collapse to the last one: row 2 replaces row 1, so traces 2
            // and 3 remain.
            var (positions, traces) = cor.ToPositionAndTraceWithTimeList(new CoordinateReference());
            Assert.Equal(new[] { 2, 3 }, traces.Select(t => t.TraceNumber));
            // X is longitude, Y latitude, Z height, from row 2.
            Assert.Equal((-0.120001, 51.500001, 12.346, 4), (positions[0].X, positions[0].Y, positions[0].Z, positions[0].FixLevel));
            // Each position carries the timestamp of the trace at the same index.
            Assert.Equal(traces.Select(t => t.Timestamp), positions.Select(p => p.Timestamp));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("1\t2024-05-06\t12:34:56:10\t51.5\tN\t-0.12\tW\t12.3\tM\tRTK")]
        public void CorReaderRefusesTheWholeFileOnABadRow(string badRow)
        {
            string path = badRow == null ? Path.Combine(_dir, "missing.cor")
                : WriteFile("bad.cor", "1\t2024-05-06\t12:34:56:10\t51.5\tN\t-0.12\tW\t12.3\tM\t4", badRow);

            Assert.Null(CorFileItems.ReadCorFile(path));
        }
    }
}
