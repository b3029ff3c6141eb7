/*
 * Keeps the latest battery temperature for each of two slots and the last reported antenna mode,
 * and appends one tab-separated log line per stats message. A connection message sets the log and
 * backup paths, so writes depend on one arriving first. The log rotates into a single backup file
 * once it grows past 4000 lines.
 */
using RalroNex.Interfaces;
using RalroNex.Services.Messages;
using System;
using System.IO;
using Xamarin.Forms;

namespace RalroNex.Services.Actors
{
    /// <summary>
    /// Logs antenna stats like battery temperature to a file
    /// </summary>
    public class AntennaStatsFileActor : Actor
    {
        private readonly IProjectService _projectService;

        private string _antennaStatsfile;
        private string _antennaStatsbackupfile;
        private string _battery1Temp;
        private string _battery2Temp;
        private string latestMode;


        public AntennaStatsFileActor() : base()
        {
            _battery1Temp = "-";
            _battery2Temp = "-";
            _projectService = DependencyService.Get<IProjectService>();
        }

        protected override int OnReceived(Message m)
        {
            if (m is MsgConnected)
            {
                _antennaStatsfile = Path.Combine(_projectService.GetPublicExternalFolder(), "OBNEVANController", "log", "antennaStatslog.txt");
                _antennaStatsbackupfile = Path.Combine(_projectService.GetPublicExternalFolder(), "OBNEVANController", "log", "antennaStatslogbak.txt");
            }
            else if (m is MsgAntennaStats msgAntennaStats)
            {
                HandleMsgBatteryTemp(msgAntennaStats);
            }

            return Actor.Final;
        }

        private void HandleMsgBatteryTemp(MsgAntennaStats msg)
        {
            // A temperature of zero is treated as no reading and logged as "-".
            if (msg.AntennaStats.Temperature == 0)
            {
                // Slot 0 maps to battery 1; every other slot value updates battery 2.
                if (msg.AntennaStats.Slot == 0)
                {
                    _battery1Temp = "-";
                }
                else
                {
                    _battery2Temp = "-";
                }
            }
            else
            {
                if (msg.AntennaStats.Slot == 0)
                {
                    // The raw value is in tenths of a kelvin: 2981 becomes 298.1 - 273.15 = 24.95,
                    // written as "24.95".
                    _battery1Temp = ((msg.AntennaStats.Temperature / 10f) - 273.15f).ToString("0.00");
                }
                else
                {
                    _battery2Temp = ((msg.AntennaStats.Temperature / 10f) - 273.15f).ToString("0.00");
                }
            }

            // A null mode keeps the previous one, so lines repeat the last known mode, which stays
            // null until a message carries one.
            if (msg.AntennaStats.Mode != null)
            {
                latestMode = msg.AntennaStats.Mode;
            }

            WriteBatteryInfoData(msg.AntennaStats.AntennaId, latestMode, _battery1Temp, _battery2Temp);
        }

        private void WriteBatteryInfoData(uint anteenaID, string mode, string batt1temp, string batt2temp)
        {
            try
            {
                DateTime timestamp = DateTime.UtcNow;
                // Columns are UTC date, UTC time, antenna id, mode, battery 1 and battery 2
                // temperature.
                string datastring = $"{timestamp.ToString("yyyy-MM-dd")}\t{timestamp.ToString("HH:mm:ss")}\t{anteenaID}\t{mode}\t{batt1temp}\t{batt2temp}\n";

                File.AppendAllText(_antennaStatsfile, datastring);

                var lines = File.ReadAllLines(_antennaStatsfile);
                if (lines.Length > 4000)
                {
                    // WriteAllLines replaces any earlier backup, and the delete makes the next
                    // append start a new log.
                    File.WriteAllLines(_antennaStatsbackupfile, lines);
                    File.Delete(_antennaStatsfile);
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so that update's line is lost.
                this.System.Log(SEVERITY.Error, "WriteBatteryInfoData: Unexpected exception: " + ex.ToString(), this);
            }
        }
        
    }
}
