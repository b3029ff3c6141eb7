/*
 * Holds an antenna's production settings in public fields, all set once through the constructor.
 */
namespace RalroNex.Models
{
    public class AntennaProductionSettings
    {
        public string AntennaName;
        public int AntennaType;
        public int AntennaSeparationInCm;
        public int Prodline;
        public int N_Runs;
        public int N_Samples;
        /// <summary>
        /// In the parameter order, prodline comes before antennatype, which differs from the field
        /// order.
        /// </summary>
        public AntennaProductionSettings(string antennaName, int prodline, int antennatype, int antennaSeparationInCm, int n_runs, int n_sample)
        {
            AntennaName = antennaName;
            Prodline = prodline;
            AntennaType = antennatype;
            AntennaSeparationInCm = antennaSeparationInCm;
            N_Runs = n_runs;
            N_Samples = n_sample;
        }
    }
}
