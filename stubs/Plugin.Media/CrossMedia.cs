// Stand-in for Plugin.Media.CrossMedia (Xam.Plugin.Media package not served here): the one media
// implementation of this process.
using Plugin.Media.Abstractions;

namespace Plugin.Media
{
    public static class CrossMedia
    {
        static readonly IMedia _current = new MediaImplementation();

        public static IMedia Current => _current;
    }
}
