using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using RalroNex.Models.Enums;
using RalroNex.Services.Messages;

namespace RalroNex.Services.Actors
{
    /// <summary>
    /// The data files of the profile being measured, as IoActorV2's child. Rd7FileActor (traces,
    /// .rad) and AntennaStatsFileActor (battery log) are its children and get their messages
    /// from it; it writes the position and time files itself, next to the .rd7, from the start
    /// to the stop of the measurement. One line per message, fields tab-separated:
    /// .cor   trace, yyyy-MM-dd, HH:mm:ss:ff, latitude, N/S, longitude, E/W, altitude, M, fix
    /// .corc  the same in local coordinates (3D profiles, total station), Y and X for the letters
    /// .cob   trace, antenna trace time in ticks
    /// .tts   trace, PPS trace time in ticks
    /// .coa   the "ticks TAB GGA" lines IoActorV2 builds, as they are
    /// </summary>
    public class DataFileActor : Actor
    {
        private readonly Dictionary<string, StreamWriter> _writers = new Dictionary<string, StreamWriter>();
        private string _baseName;

        public override void Initialize(Actor parent, ActorSystem actorsystem)
        {
            base.Initialize(parent, actorsystem);

            // Broadcast messages (connected, measuring start and stop) reach both without a
            // subscription.
            Rd7FileActor rd7FileActor = CreateActor<Rd7FileActor>(actorsystem);
            rd7FileActor.Subscribe(typeof(MsgTracesReceived));
            rd7FileActor.Subscribe(typeof(MsgAntennaSettings));
            rd7FileActor.Subscribe(typeof(MsgSetTrigType));
            rd7FileActor.Subscribe(typeof(MsgSetRepairMode));

            AntennaStatsFileActor antennaStatsFileActor = CreateActor<AntennaStatsFileActor>(actorsystem);
            antennaStatsFileActor.Subscribe(typeof(MsgAntennaStats));
        }

        protected override int OnReceived(Message m)
        {
            switch (m)
            {
                case MsgStartMeasuring msg:
                    CloseFiles();
                    _baseName = string.IsNullOrEmpty(msg.BaseFilename) ? null : msg.BaseFilename;
                    Globals.PositionFilesOpen = _baseName != null;
                    break;
                case MsgStopMeasuring _:
                    // Closed before Rd7FileActor gets the stop, as its consistency check may
                    // rewrite the .cor file.
                    CloseFiles();
                    _baseName = null;
                    Globals.PositionFilesOpen = false;
                    break;
                case MsgCorData msg:
                    WriteCorLine(msg);
                    return Final;
                case MsgTraceTimeData msg:
                    Write(Constants.FILEEXTENSION_TRACE_TIME_FILE, $"{msg.TraceNo}\t{msg.TimeStamp.Ticks}\n");
                    return Final;
                case MsgTracePpsTimeData msg:
                    Write(Constants.FILEEXTENSION_TTS_FILE, $"{msg.TraceNo}\t{msg.TimeStamp.Ticks}\n");
                    return Final;
                case MsgTimeGgaData msg:
                    Write(Constants.FILEEXTENSION_TIME_GGA_FILE, msg.GgaStrings);
                    return Final;
            }
            return Done;
        }

        /// <summary>
        /// Written as CorFileItems.ReadCorFile reads it: the values keep their sign (the letter
        /// only repeats it), and the time has hundredths after a colon.
        /// </summary>
        private void WriteCorLine(MsgCorData msg)
        {
            bool cartesian = msg.CartesianFormat || Globals.PositioningSetting == PositioningSettingType.TotalStation;
            string latUnit = cartesian ? "Y" : (msg.Latitude < 0 ? "S" : "N");
            string lonUnit = cartesian ? "X" : (msg.Longitude < 0 ? "W" : "E");
            string line = string.Format(CultureInfo.InvariantCulture,
                "{0}\t{1:yyyy-MM-dd}\t{1:HH:mm:ss:ff}\t{2:0.000000000}\t{3}\t{4:0.000000000}\t{5}\t{6:0.000}\tM\t{7}\n",
                msg.TraceNo, msg.TimeStamp, msg.Latitude, latUnit, msg.Longitude, lonUnit, msg.Altitude, msg.Fix);
            Write(cartesian ? Constants.FILEEXTENSION_CORC_FILE : Constants.FILEEXTENSION_COR_FILE, line);
        }

        private void Write(string extension, string text)
        {
            if (_baseName == null || string.IsNullOrEmpty(text))
                return;
            try
            {
                if (!_writers.TryGetValue(extension, out StreamWriter writer))
                {
                    // A new measurement replaces the files of an earlier one with the same name.
                    writer = new StreamWriter(_baseName + extension, false) { AutoFlush = true };
                    _writers[extension] = writer;
                }
                writer.Write(text);
            }
            catch (Exception e)
            {
                System.Log(SEVERITY.Error, $"DataFileActor: writing {_baseName}{extension} failed: {e.Message}", this);
            }
        }

        private void CloseFiles()
        {
            foreach (StreamWriter writer in _writers.Values)
            {
                try
                {
                    writer.Dispose();
                }
                catch (Exception e)
                {
                    System.Log(SEVERITY.Error, "DataFileActor: closing a position file failed: " + e.Message, this);
                }
            }
            _writers.Clear();
        }
    }
}
