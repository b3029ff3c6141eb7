/*
 * Plain data holders for a project's name, type and line spacings, and for named markers placed at
 * a trace and sample position.
 */
using RalroNex.Models.Project;
using RalroNex.Services.Database;
using RalroNex.Views.Custom;
using RalroNex.Views.Dialogs;
using Newtonsoft.Json;
using System.Net.NetworkInformation;
using Xamarin.Forms;

namespace RalroNex.Services.Filesystem
{
    public class ProjectInfo
    {
        public string ProjectName { get; set;}

        public string ProjectType { get; set; }

        public float HorizontalLinespacing { get; set; }

        public float VerticalLinespacing { get; set; }
    }

    public class Marker
    {
        public int TraceNumber { get; set; }

        public int SampleNumber { get; set; }

        public int MarkerType { get; set; }

        public string MarkerName { get; set; }

        /// <summary>
        /// Copies each argument straight into its property without checks, so negative positions or
        /// a null name are kept as given.
        /// </summary>
        public Marker(int traceNumber, int sampleNumber, int markerType, string markerName)
        {
            TraceNumber = traceNumber;
            SampleNumber = sampleNumber;
            MarkerType = markerType;
            MarkerName = markerName;
        }
    }

}
