/*
 * Records one measurement profile to disk. Trace samples go to a binary .rd7 file as consecutive
 * 4-byte ints, one block per trace, so trace n starts at byte (n-1)·samples·4. A text .rad header
 * describes the profile, and an .rsc marker file exists while recording is open.
 * MsgAntennaSettings must arrive before MsgStartMeasuring, which opens the .rd7 and builds the
 * header from the stored settings, trigger type and antenna type. MsgTracesReceived appends or
 * overwrites traces by number and fills gaps. MsgStopMeasuring closes the file, patches the
 * header, repairs the profile through CheckProfileConsistency and replies with MsgRd7Closed.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Xamarin.Forms;
using static RalroNex.Services.Cu4ComLib;
using RalroNex.Services.Messages;
using RalroNex.Interfaces;
using RalroNex.Models;
using RalroNex.Services.Utils;

namespace RalroNex.Services.Actors
{
    public class Rd7FileActor : Actor
    {
        #region Attributes

        IProjectService _projectService;
        IDataStoreService _dataStoreService;
        BinaryWriter _writer;
        /// <summary>
        /// Trace numbers filled with zeros or interpolated data; a number is removed when its real
        /// trace arrives later.
        /// </summary>
        HashSet<uint> _missedTraces;

        string _radName;
        /// <summary>
        /// Highest trace number written to the end of the .rd7; it is 0 before the first trace, so
        /// the first appended trace is number 1.
        /// </summary>
        uint _lastTrace;
        /// <summary>
        /// Counts appended traces, gap fills included, and is reported in MsgRd7Closed.
        /// </summary>
        uint _numberOfTraces;
        string _baseName;
        string _antennaType = "";
        RadFile _rad;
        AntennaProp _props;
        bool _measuring;
        TRIGTYPE _trigType;
        REPAIRMODE _repairMode = REPAIRMODE.OFF;

        private const int MAX_INTERPOLATION_COUNT = 10;
        /// <summary>
        /// These static buffers are shared by every instance and are reallocated whenever the
        /// sample count changes.
        /// </summary>
        static int[] zeroBuf = null;
        static int[][] repairBuf = new int[MAX_INTERPOLATION_COUNT][];
        /// <summary>
        /// Lines of the .rad as written by WriteRad, with the indexes of its LAST TRACE and STOP
        /// POSITION lines, so RadFileupdater can patch just those two lines at stop.
        /// </summary>
        string[] arrLine;
        int _lastTraceLineIndex;
        int _stopPosLineIndex;
        object _radFileLock;

        /// <summary>
        /// The last trace appended in order; it is the starting point for interpolating a gap.
        /// </summary>
        private int[] _lastReceivedTraceData;

        #endregion Attributes

        #region Constructor
        public Rd7FileActor()
        {
            _projectService = DependencyService.Get<IProjectService>();
            _dataStoreService = DependencyService.Get<IDataStoreService>();
            _writer = null;
            _radFileLock = new object();
        }

        public Rd7FileActor(IProjectService projectService, IDataStoreService dataStoreService)
        {
            _projectService = projectService;
            _dataStoreService = dataStoreService;
            _measuring = false;
            _radFileLock = new object();
        }
        #endregion Constructor

        /// <summary>
        /// Any exception thrown while handling a message is logged with the message, and Done is
        /// still returned.
        /// </summary>
        protected override int OnReceived(Message m)
        {
            try
            {
                if (m is MsgAntennaSettings)
                {
                    _props = (m as MsgAntennaSettings).Properties;
                    // The antenna numbers its trigger 0 time, 1 wheel, 2 key.
                    _trigType = _props.trigType == 0 ? TRIGTYPE.Time : _props.trigType == 1 ? TRIGTYPE.Wheel : TRIGTYPE.Key;
                }
                else if (m is MsgStartMeasuring)
                {
                    // OpenRd7 sets _radName, which InitRadFile uses next, so this order is
                    // required.
                    OpenRd7(m as MsgStartMeasuring);
                    _measuring = true;
                    // The header is written with LAST TRACE 0 and STOP POSITION 0; the real values
                    // are filled in at stop.
                    _lastTrace = 0;
                    _rad = InitRadFile(_radName, _props, _antennaType, _trigType, _lastTrace);
                }
                else if (m is MsgTracesReceived)
                {
                    // Traces that arrive outside a measurement are dropped.
                    if (_measuring)
                    {
                        MsgTracesReceived msg = m as MsgTracesReceived;

                        foreach (TraceReceived traceData in msg.TraceDataList)
                        {
                            bool useSyncedTrace = false;

                            try
                            {
                                // The data store's copy of a trace is preferred when it exists and
                                // has a nonzero sample. A missing or all-zero copy, or an
                                // exception, falls back to the samples carried in the message.
                                Trace tr = _dataStoreService.GetSyncedItem(traceData.TraceData.traceNr);

                                if (tr != null && tr.Samples != null)
                                {
                                    if (!tr.Samples.All(o => o == 0))
                                    {
                                        WriteTrace(tr.Samples, traceData.TraceData.nSamples, traceData.TraceData.traceNr);
                                        useSyncedTrace = true;
                                    }
                                }

                                if (!useSyncedTrace)
                                {
                                    WriteTrace(traceData.Samples, traceData.TraceData.nSamples, traceData.TraceData.traceNr);
                                }

                            }
                            catch (Exception e)
                            {
                                System.Log(SEVERITY.Warn,
                                    string.Format("Exception for trace # {0}, using Msg Trace instead. Details: {1}", traceData.TraceData.traceNr, e.ToString()), this);
                                WriteTrace(traceData.Samples, traceData.TraceData.nSamples, traceData.TraceData.traceNr);
                            }
                        }
                    }
                }
                else if (m is MsgStopMeasuring)
                {
                    // Closing first flushes the .rd7 before CheckProfileConsistency reads its
                    // length, and RadFileupdater rewrites the .rad before that check reads it
                    // back.
                    CloseRd7();
                    RadFileupdater(_props, _lastTrace, _radName);

                    // Strips the extension to get the base path, e.g. "P1.rad" becomes "P1".
                    foreach (MsgLog msg in CheckProfileConsistency(_radName.Replace(".rad", "")))
                    {
                        System.Log(msg.Severity, msg.Message, this);
                    }

                    _measuring = false;
                    // The profile's files are final now: the sender of the stop is told, as a
                    // reader of the project waits for this.
                    m.Sender?.Tell(new MsgRd7Closed(this, (int)_numberOfTraces));
                }
                else if (m is MsgConnected)
                {
                    _antennaType = (m as MsgConnected).AntennaType;
                }
                else if (m is MsgSetTrigType)
                {
                    _trigType = (m as MsgSetTrigType).TrigType;
                }
                else if (m is MsgSetRepairMode)
                {
                    _repairMode = (m as MsgSetRepairMode).RepairMode;
                }
            }
            catch (Exception e)
            {
                System.Log(SEVERITY.Error, m, "Rd7FileActor.OnReceived: Unexpected exception: " + e.ToString(), this);
            }
            return Done;
        }

        private void OpenRd7(MsgStartMeasuring msg)
        {
            // A second start while a writer is open only logs a warning; the open file is kept.
            if (_writer == null)
            {
                try
                {
                    // With an empty base name nothing is opened and _writer stays null, so
                    // WriteTrace writes nothing.
                    if (msg.BaseFilename != "")
                    {
                        _baseName = msg.BaseFilename;
                        string rd7Name = msg.BaseFilename + ".rd7";
                        _radName = msg.BaseFilename + ".rad";
                        // FileMode.Create replaces any existing .rd7 of the same name.
                        _writer = GetBinaryWriter(rd7Name);
                        _lastTrace = 0;
                        _numberOfTraces = 0;
                        _missedTraces = new HashSet<uint>();
                        _dataStoreService.ClearMissedTrace();
                    }
                    else
                    {
                        System.Log(SEVERITY.Info, "OpenRd7 msg.BaseFilename is empty", this);
                    }
                }
                catch (Exception e)
                {
                    System.Log(SEVERITY.Error, msg, "Unexpected exception: " + e.ToString(), this);
                }
            }
            else
            {
                System.LogDebug(SEVERITY.Warn, msg, "Opening RD7 more than once should never happen", this);
            }
        }

        /// <summary>
        /// Each trace is placed by its number. A number above _lastTrace+1 first fills the gap,
        /// then the trace is appended. A number at or below _lastTrace overwrites its slot in
        /// place. Example of interpolation: _lastTrace 5, trace 8, diff 2, previous sample 100, new
        /// sample 400. Then iDiff = 300/3 = 100, and traces 6 and 7 get 200 and 300.
        /// </summary>
        private void WriteTrace(int[] trace, uint numberOfSamples, uint traceNumber)
        {
            try
            {
                // Reallocates the zero buffer and the repair buffers whenever the sample count
                // differs from the current zero buffer's length.
                if (zeroBuf == null || zeroBuf.LongLength != numberOfSamples)
                {
                    for (int i = 0; i < MAX_INTERPOLATION_COUNT; i++)
                    {
                        repairBuf[i] = new int[numberOfSamples];
                    }
                    zeroBuf = new int[numberOfSamples];
                    Array.Clear(zeroBuf, 0, zeroBuf.Length);
                }

                // While no trace has been kept yet, the incoming trace itself serves as the
                // interpolation base.
                if (_lastReceivedTraceData == null)
                {
                    _lastReceivedTraceData = trace;
                }

                if (_writer != null)
                {
                    if (traceNumber > (_lastTrace + 1))
                    {
                        uint diff = traceNumber - (_lastTrace + 1);

                        // Gaps longer than MAX_INTERPOLATION_COUNT, or any gap when repair is off,
                        // are filled with zeros instead of interpolated values.
                        if ((diff > MAX_INTERPOLATION_COUNT) || (_repairMode == REPAIRMODE.OFF))
                        {
                            //Catch up and set 0s for missed traces.
                            for (uint i = _lastTrace + 1; i < traceNumber; i++)
                            {
                                _missedTraces.Add(i);
                                _dataStoreService.AddMissedTrace(i);

                                _numberOfTraces++;

                                //Write 0 array to file for missed traces.
                                for (int j = 0; j < numberOfSamples; j++)
                                {
                                    _writer.Write((int)0);
                                }

                                //Write 0 array to in memory trace.
                                _dataStoreService.AddOrUpdateItem(new Trace(i, zeroBuf, numberOfSamples), false);
                                // Advancing _lastTrace for each filled trace leaves traceNumber
                                // equal to _lastTrace+1 after the loop, so the trace is then
                                // appended.
                                _lastTrace = i;
                            }
                        }
                        else
                        {
                            //repairbuf: works with missedtraces.count = 1 up to MAX_INTERPOLATION_COUNT (10)
                            int rpCount = 1;

                            for (uint i = _lastTrace + 1; i < traceNumber; i++)
                            {
                                _missedTraces.Add(i);
                                _dataStoreService.AddMissedTrace(i);
                                _numberOfTraces++;

                                for (int j = 0; j < numberOfSamples; j++)
                                {
                                    // In debug repair mode, the samples past numberOfSamples-10
                                    // are set to int.MaxValue; with 512 samples, that is indexes
                                    // 503 to 511.
                                    if (_repairMode == REPAIRMODE.ONWITHDEBUG && j > (numberOfSamples - 10))
                                    {
                                        //repaired values in yellow = int.max (white + yellow (as 255) = white)
                                        repairBuf[rpCount - 1][j] = int.MaxValue;
                                    }
                                    else
                                    {
                                        // The difference is computed in long, because subtracting
                                        // two ints can overflow int; the division truncates toward
                                        // zero.
                                        long iDiff = ((long)trace[j] - _lastReceivedTraceData[j]) / (diff + 1);
                                        repairBuf[rpCount - 1][j] = (int)(_lastReceivedTraceData[j] + (iDiff * rpCount));
                                    }
                                    //Write the interpolation to file.
                                    _writer.Write(repairBuf[rpCount - 1][j]);
                                }
                                //Write the interpolation to in memory trace.
                                _dataStoreService.AddOrUpdateItem(new Trace(i, repairBuf[rpCount - 1], numberOfSamples), false);

                                rpCount++;
                                _lastTrace = i;
                            }
                        }
                    }

                    // Reached after any gap fill. Equality means an append; otherwise the trace
                    // number is at or below _lastTrace and is treated as a resend.
                    if (traceNumber == (_lastTrace + 1))
                    {
                        //Its a new trace and we write it at the end of the file.
                        Globals.ShowCursorLine = true;
                        Globals.ShowCursorLineAgain = DateTime.MinValue;
                        for (int j = 0; j < numberOfSamples; j++)
                        {
                            _writer.Write(trace[j]);
                        }

                        _numberOfTraces++;
                        _lastTrace = traceNumber;
                        _lastReceivedTraceData = trace;
                    }
                    else
                    {
                        //Resend or out of order and we need to update the position in the file stream.
                        Globals.ShowCursorLine = false;
                        // The cursor line is hidden, and ShowCursorLineAgain is set to one second
                        // from now.
                        Globals.ShowCursorLineAgain = DateTime.UtcNow.AddMilliseconds(1000);

                        // Trace 0 has no slot, because slots start at trace 1.
                        if (traceNumber > 0)
                        {
                            long tmp = _writer.BaseStream.Position;
                            // The offset is (traceNumber-1)·samples·4; for trace 3 with 512
                            // samples that is 4096. The saved position is restored afterwards, so
                            // later appends still go to the end.
                            _writer.BaseStream.Position = (traceNumber - 1) * numberOfSamples * 4;
                            for (int j = 0; j < numberOfSamples; j++)
                            {
                                _writer.Write(trace[j]);
                            }
                            _writer.BaseStream.Position = tmp;
                            //Update in memory trace
                            _dataStoreService.AddOrUpdateItem(new Trace(traceNumber, trace, numberOfSamples), false);

                            // Real data now replaces the filler, so the trace is no longer counted
                            // as missed.
                            if (_missedTraces.Contains(traceNumber))
                            {
                                _missedTraces.Remove(traceNumber);
                                _dataStoreService.RemoveMissedTrace(traceNumber);
                            }
                        }
                        else
                        {
                            System.Log(SEVERITY.Warn, "WriteTrace: Ignoring resend for traceNumber = 0", this);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                System.Log(SEVERITY.Error, "WriteTrace: Unexpected exception: " + e.ToString(), this);
            }
        }

        private void CloseRd7()
        {
            try
            {
                if (_writer != null)
                {
                    _writer.Flush();
                    // Setting _writer to null afterwards lets the next MsgStartMeasuring open a
                    // new file.
                    _writer.Close();
                    _writer.Dispose();

                    _writer = null;
                }
            }
            catch (Exception e)
            {
                System.Log(SEVERITY.Error, "CloseRd7: Unexpected exception: " + e.ToString(), this);
            }
        }

        private static double GetDistanceInterval(string radFile)
        {
            double ret = Double.MaxValue;

            using (StreamReader reader = new StreamReader(radFile))
            {
                string line = "";
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.StartsWith("DISTANCE INTERVAL: "))
                    {
                        ret = Convert.ToDouble((line.Replace("DISTANCE INTERVAL: ", "")));
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Builds the header from the antenna properties and Globals, then writes the .rad and the
        /// .rsc marker. For example, adc_freq 20000 and runs 2 give FREQUENCY 40. With 512 samples,
        /// TIMEWINDOW is 1000·512/40 = 12800 and SYSTEM_CALIBRATION is 1/40. An exception is
        /// logged, and the partly filled RadFile is still returned.
        /// </summary>
        public RadFile InitRadFile(string radFilePath, AntennaProp props, string antennaType, TRIGTYPE trigType, uint lastTrace)
        {
            RadFile rad = new RadFile();
            try
            {
                rad.SAMPLES = props.filesamples;
                rad.FREQUENCY = ((double)props.adc_freq / 1000) * props.runs;
                rad.FREQUENCY_STEPS = 1;

                rad.SIGNAL_POSITION = props.signalPosition;

                if (trigType == TRIGTYPE.Time)
                {
                    rad.TIME_FLAG = true;
                    rad.TIME_INTERVAL = props.timeInterval;
                    // STOP_POSITION depends on the trigger: the trace count times the time or
                    // distance interval, or the bare trace count for key triggering.
                    rad.STOP_POSITION = lastTrace * props.timeInterval;
                }
                else if (trigType == TRIGTYPE.Wheel)
                {
                    rad.DISTANCE_FLAG = true;
                    rad.DISTANCE_INTERVAL = props.distInterval;
                    rad.STOP_POSITION = lastTrace * props.distInterval;
                }
                else if (trigType == TRIGTYPE.Key)
                {
                    rad.PROGRAM_FLAG = true;
                    rad.STOP_POSITION = lastTrace;
                }

                // Only the low 16 bits of mcu are shown, in hex; for example 0x12345 gives "2345".
                rad.ANTENNAS = antennaType + " " + props.antennaid.ToString() + " " + (props.mcu & 0xFFFF).ToString("X");
                rad.ANTENNA_SEPARATION = (float)props.antennaSeparation / 1000;
                rad.COMMENT = "";
                rad.TIMEWINDOW = 1000 * ((props.filesamples / rad.FREQUENCY));
                rad.STACKS = props.nstacks;
                rad.LAST_TRACE = lastTrace;
                rad.SYSTEM_CALIBRATION = 1 / rad.FREQUENCY;
                rad.POSITION_TYPE = (int)Globals.PositioningSetting;

                rad.GPS_OFFSET = Globals.GpsOffset.ToString();
                rad.ANTENNA_ID = props.antennaid.ToString();
                rad.ANTENNA_FW = (props.mcu & 0xFFFF).ToString("X");
                rad.CONTROLLER_ID = Globals.AppName + " " + Globals.AppVersion + " " + Globals.MonitorID;
                rad.PROJECT_ID = Globals.ProjectID;
                rad.PROFILE_ID = Globals.ProfileID;
                // Format "s" gives a sortable time without a zone; the appended "Z" marks it as
                // UTC.
                rad.CREATE_DATE = DateTime.UtcNow.ToString("s") + "Z";

                WriteRad(radFilePath, rad);
                WriteRsc(radFilePath);
            }
            catch (Exception e)
            {
                System.Log(SEVERITY.Error, "InitRadFile: Unexpected exception: " + e.ToString(), this);
            }
            return rad;
        }

        /// <summary>
        /// Patches the two cached header lines with the final trace count and rewrites the whole
        /// .rad. Each patched line gets a trailing "\r" in addition to the terminator that
        /// WriteAllLines adds. The lock keeps this rewrite from interleaving with WriteRad's
        /// rewrite of arrLine.
        /// </summary>
        private void RadFileupdater(AntennaProp props, uint lastTrace, string radFilePath)
        {
            try
            {
                lock (_radFileLock)
                {

                    arrLine[_lastTraceLineIndex] = string.Format("LAST TRACE: {0}", lastTrace) + "\r";
                    arrLine[_stopPosLineIndex] = string.Format("STOP POSITION: {0}", lastTrace * ((props.trigType == 0) ? props.timeInterval : props.distInterval)) + "\r";
                    File.WriteAllLines(radFilePath, arrLine);

                    //Delete RSC file to indicate a closed correctly stream to parent.
                    File.Delete(radFilePath.Replace(".rad", ".rsc"));
                }
            }
            catch (Exception e)
            {
                System.Log(SEVERITY.Error, "RadFileupdater: Unexpected exception: " + e.ToString(), this);
            }
        }

        /// <summary>
        /// Creates the marker that remains beside the .rad until stop deletes it.
        /// </summary>
        private void WriteRsc(string radFilePath)
        {
            string filepath = radFilePath.Replace(".rad", ".rsc");
            try
            {
                using (StreamWriter writer = GetStreamWriter(filepath))
                {
                    writer.WriteLine("rsc required");
                }
            }
            catch (Exception e)
            {
                System.Log(SEVERITY.Error, "WriteRad: Unexpected exception: " + e.ToString(), this);
            }
        }

        /// <summary>
        /// Repairs a profile on disk and returns its findings as MsgLog entries instead of logging
        /// them, so the method needs no actor. It counts whole traces in the .rd7 and cuts off a
        /// partial trailing trace. It then drops .cor or .corc lines for later traces and corrects
        /// LAST_TRACE and STOP_POSITION in the .rad. A missing .rad or SAMPLES of 0 ends the check
        /// early with a warning.
        /// </summary>
        public static MsgLog[] CheckProfileConsistency(string baseFilePath)
        {
            List<MsgLog> ml = new List<MsgLog>();
            try
            {
                string rscFilePath = baseFilePath + ".rsc";

                RalroNex.Models.RadFile rad = RadFile.ReadRadFile(baseFilePath + ".rad");

                if (rad == null)
                {
                    ml.Add(new MsgLog(SEVERITY.Warn, "CheckProfileConsistency: radfile missing or corrupt for profilePath: " + baseFilePath));
                    if (File.Exists(rscFilePath)) File.Delete(rscFilePath);
                    return ml.ToArray();
                }

                if (rad.SAMPLES == 0)
                {
                    File.Delete(baseFilePath + ".rsc");
                    ml.Add(new MsgLog(SEVERITY.Warn, "CheckProfileConsistency: SAMPLES in radfile = 0 for " + baseFilePath));
                    if (File.Exists(rscFilePath)) File.Delete(rscFilePath);
                    return ml.ToArray();
                }

                string rdFilePath = baseFilePath + ".rd7";

                long fileSize = new FileInfo(rdFilePath).Length;
                // Whole traces only: with 512 samples (2048 bytes per trace), a 10000-byte file
                // gives lastTrace 4 and rdSize 8192.
                long lastTrace = fileSize / (rad.SAMPLES * 4);
                long rdSize = lastTrace * rad.SAMPLES * 4;

                // ReadBytes takes an int count, so a larger file cannot be truncated in one read,
                // and the check stops here.
                if (rdSize > int.MaxValue)
                {
                    ml.Add(new MsgLog(SEVERITY.Warn, "CheckProfileConsistency: FileSize > MaxInt Value for " + baseFilePath));
                    if (File.Exists(rscFilePath)) File.Delete(rscFilePath);
                    return ml.ToArray();
                }

                if (rdSize != fileSize)
                {
                    //read the file up until the rad reported sizes. 
                    FileStream rdin = new FileStream(rdFilePath, FileMode.Open);
                    BinaryReader trin = new BinaryReader(rdin);
                    // The first rdSize bytes are read, the file is deleted, and those bytes are
                    // written back, which drops the partial trace.
                    byte[] bt = trin.ReadBytes((int)rdSize);
                    trin.Close();
                    rdin.Close();

                    //write out the file to its real size.
                    File.Delete(rdFilePath);
                    FileStream rdout = new FileStream(rdFilePath, FileMode.Create);
                    BinaryWriter trout = new BinaryWriter(rdout);
                    trout.Write(bt);
                    rdout.Close();

                    ml.Add(new MsgLog(SEVERITY.Info, string.Format("CheckProfileConsistency: Truncating RD7 file from {0} to {1} bytes for ", fileSize, rdSize) + rdFilePath));
                }

                string filePath = "";

                // A .cor file is used in preference to a .corc file when both exist.
                if (File.Exists(baseFilePath + ".cor"))
                {
                    filePath = baseFilePath + ".cor";
                }
                else if (File.Exists(baseFilePath + ".corc"))
                {
                    filePath = baseFilePath + ".corc";
                }

                long corSize = (String.IsNullOrEmpty(filePath) ? 0 : new FileInfo(filePath).Length);
                if (corSize > 20) // File contains more than the header presumably
                {
                    bool corNeedsAdjusting = false;
                    List<string> lines = new List<string>();
                    using (StreamReader CorcReader = new StreamReader(filePath))
                    {
                        string line;
                        do
                        {
                            line = CorcReader.ReadLine();
                            if (line != null)
                            {
                                // The first tab-separated field is the trace number. A line with a
                                // number above lastTrace is dropped, and a line that does not
                                // parse throws into the catch below.
                                if (Convert.ToInt32(line.Split('\t')[0]) <= lastTrace)
                                {
                                    lines.Add(line);
                                }
                                else
                                {
                                    corNeedsAdjusting = true;
                                }
                            }
                        }
                        while (line != null);
                    }

                    // The file is rewritten only when at least one line was dropped.
                    if (corNeedsAdjusting)
                    {
                        ml.Add(new MsgLog(SEVERITY.Info, "CheckProfileConsistency: Cleaning up COR/CORC with outbound traces for " + filePath));
                        File.Delete(filePath);

                        using (StreamWriter newCor = new StreamWriter(filePath))
                        {
                            foreach (string newLine in lines)
                            {
                                newCor.WriteLine(newLine);
                            }
                        }
                    }
                }

                uint lastTraceRad = Convert.ToUInt32(lastTrace);
                if (rad.LAST_TRACE != lastTraceRad)
                {
                    ml.Add(new MsgLog(SEVERITY.Info, string.Format("CheckProfileConsistency: Updating RAD LAST_TRACE from {0} to {1} for ", rad.LAST_TRACE, lastTraceRad) + baseFilePath));

                    rad.LAST_TRACE = lastTraceRad;
                    double stopPositionRad = lastTraceRad;
                    if (rad.TIME_FLAG)
                    {
                        // Same rule as InitRadFile: time or distance interval times the count,
                        // otherwise the count itself.
                        stopPositionRad = (double)lastTraceRad * rad.TIME_INTERVAL;
                    }
                    else if (rad.DISTANCE_FLAG)
                    {
                        stopPositionRad = (double)lastTraceRad * rad.DISTANCE_INTERVAL;
                    }
                    rad.STOP_POSITION = stopPositionRad;

                    using (StreamWriter fileWr = new StreamWriter(baseFilePath + ".rad"))
                    {
                        RadFile.WriteRadLines(fileWr, rad);
                        fileWr.Flush();
                    }
                }

                // The marker is removed when the checks finish; an exception skips this deletion.
                if (File.Exists(rscFilePath)) File.Delete(rscFilePath);
            }
            catch (Exception e)
            {
                ml.Add(new MsgLog(SEVERITY.Error, "CheckProfileConsistency: Unexpected exception for " + baseFilePath + " : " + e.ToString()));
            }

            return ml.ToArray();
        }

        private void WriteRad(string path, RadFile rad)
        {
            try
            {
                lock (_radFileLock)
                {
                    rad.GetAll();

                    using (StreamWriter writer = GetStreamWriter(path))
                    {
                        RadFile.WriteRadLines(writer, rad);
                        writer.Flush();
                    }


                    // Reads the written file back to cache its lines and to find the two lines
                    // that RadFileupdater patches at stop.
                    arrLine = File.ReadAllLines(path);
                    _lastTraceLineIndex = Array.FindIndex(arrLine, x => x.Contains("LAST TRACE"));
                    _stopPosLineIndex = Array.FindIndex(arrLine, x => x.Contains("STOP POSITION"));
                }
            }
            catch (Exception e)
            {
                System.Log(SEVERITY.Error, "WriteRad: Unexpected exception: " + e.ToString(), this);
            }
        }

        private StreamWriter GetStreamWriter(string filename)
        {
            return new StreamWriter(filename); ;
        }

        private BinaryWriter GetBinaryWriter(string filename)
        {
            // FileMode.Create creates the file or truncates an existing one.
            return new BinaryWriter(File.Open(filename, FileMode.Create));
        }
    }
}
