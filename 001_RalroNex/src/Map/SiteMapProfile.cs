/*
 * A site-map profile: its id, project name and list of GPS points.
 */
using System.Collections.Generic;

using RalroNex.Models;

namespace RalroNex.Map
{
    public class SiteMapProfile
    {
        public string Id { get; set; }
        public string ProjectName { get; set; }
        public List<GpsPoint> Positions { get; set; }
    }
}
