/*
 * Tracks an antenna's link state: connection, hotspot, GNSS status, antenna type and voltage. The
 * default state marks GNSS status and voltage unknown with -1 and assumes a hotspot is present.
 * SetDisconnect clears type and voltage but leaves hotspot and GNSS status alone. SetNoHotspot
 * does the same and also turns the hotspot off.
 */
namespace RalroNex.Models
{
    public class AntennaStatus
    {
        public bool Connected;
        public bool Hotspot;
        public int GnssStatus;
        public string AntennaType;
        public float Voltage;

        public AntennaStatus()
        {
            Connected = false;
            Hotspot = true;
            GnssStatus = -1;
            AntennaType = "";
            Voltage = -1;
        }

        public AntennaStatus(bool connected, bool hotspot, int gnssStatus, string antennaType, float voltage)
        {
            Connected = connected;
            Hotspot = hotspot;
            GnssStatus = gnssStatus;
            AntennaType = antennaType;
            Voltage = voltage;
        }

        public void SetDisconnect()
        {
            Connected = false;
            AntennaType = "";
            Voltage = -1;
        }

        /// <summary>
        /// Voltage is left unchanged, so after a disconnect it stays -1 until set elsewhere.
        /// </summary>
        public void SetConnected(string antennaModel)
        {
            Connected = true;
            AntennaType = antennaModel;
        }

        public void SetNoHotspot()
        {
            SetDisconnect();
            Hotspot = false;
        }
    }
}
