// Stand-in for the Rg.Plugins.Popup package (not served here): the Android start-up call.
namespace Rg.Plugins.Popup
{
    public static class Popup
    {
        // The popup stack needs no platform set-up here.
        public static void Init(object activity, object bundle)
        {
        }

        // The back key closes the top popup when one is open; with none open the activity's own
        // handling runs.
        public static bool SendBackPressed(System.Action backPressedHandler = null)
        {
            if (Services.PopupNavigation.Instance.PopupStack.Count > 0)
            {
                Services.PopupNavigation.Instance.PopAsync();
                return true;
            }
            backPressedHandler?.Invoke();
            return false;
        }
    }
}
