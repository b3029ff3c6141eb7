/*
 * Plain data holder for one profile's file path, trace and sample counts, sampling intervals and
 * identifiers.
 */
namespace RalroNex.Interfaces
{
    public class Profile
    {
        public string profilePath;  // Important don't rename
        public int traceCount;      // Important don't rename
        public int samples;
        public float distanceInterval;
        public float timeInterval;
        public string profileId;
        public string projectId;
    }
}
