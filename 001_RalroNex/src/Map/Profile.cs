/*
 * Pairs a profile id with its project name for the map.
 */
namespace RalroNex.Map
{
    class Profile
    {
        public string ProfileId { get; set; }
        public string ProjectName { get; set; }
    }
}
