/*
 * Holds a selected range of samples and traces; Clear sets all four values back to zero.
 */
namespace RalroNex.Models
{
    public class DataStoreSelection
    {
        public int SampleStart { get; set; }
        public int SampleLength { get; set; }
        public int TraceEnd { get; set; }
        public int TraceLength { get; set; }

        public DataStoreSelection()
        {

        }

        public void Clear()
        {
            SampleStart = 0;
            SampleLength = 0;
            TraceLength = 0;
            TraceEnd = 0;
        }
    }
}
