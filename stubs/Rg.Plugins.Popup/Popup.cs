// Stand-in for the Rg.Plugins.Popup package (not served here): the Android start-up call.
namespace Rg.Plugins.Popup
{
    public static class Popup
    {
        // The popup stack needs no platform set-up here.
        public static void Init(object activity, object bundle)
        {
        }
    }
}
