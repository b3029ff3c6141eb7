using System.IO;
using System.Linq;

namespace RalroNex.Services.Actors
{
    /// <summary>
    /// Upkeep of .cor/.corc position files. Rows written during a sync can come out of trace
    /// order, and the readers expect them in order.
    /// </summary>
    public class CorFileActor : Actor
    {
        /// <summary>
        /// Rewrites the file with its rows ordered by the trace number in the first tab-separated
        /// field. Rows with the same number keep their order; empty lines are dropped.
        /// </summary>
        public void SortCorFile(string path)
        {
            var rows = File.ReadAllLines(path)
                .Where(line => line.Trim().Length > 0)
                .OrderBy(line => long.TryParse(line.Split('\t')[0], out long traceNo) ? traceNo : long.MaxValue)
                .ToArray();
            File.WriteAllLines(path, rows);
        }
    }
}
