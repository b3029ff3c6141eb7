// Stand-in for Xamarin.CommunityToolkit.Helpers.XCT (toolkit package not served here): calling Init
// loads this assembly; there is nothing else to set up.
namespace Xamarin.CommunityToolkit.Helpers
{
    public static class XCT
    {
        public static void Init()
        {
        }
    }
}
