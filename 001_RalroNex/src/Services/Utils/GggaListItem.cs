using System;
using RalroNex.Models;

namespace RalroNex.Services.Utils
{
    /// <summary>
    /// A fixed position received while idle, kept by IoActorV2 to lead the next measurement.
    /// </summary>
    public class GggaListItem
    {
        public DateTime timestamp;

        public string ggaString;

        public PositionData positionData;
    }
}
