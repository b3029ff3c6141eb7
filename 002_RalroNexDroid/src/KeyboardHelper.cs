/*
 * Hides or shows the Android soft keyboard through the input method service of the current Forms
 * context. Both methods do nothing when that context is not an Activity or the service is
 * unavailable.
 */
using Android.App;
using Android.Content;
using Android.Views.InputMethods;
using RalroNex.Interfaces;
using Xamarin.Forms;

[assembly: Dependency(typeof(RalroNex.Droid.KeyboardHelper))]
namespace RalroNex.Droid
{
    public class KeyboardHelper : IKeyboardHelper
    {
        public void HideKeyboard()
        {
            var context = Forms.Context;
            var inputMethodManager = context.GetSystemService(Context.InputMethodService) as InputMethodManager;
            if (!(inputMethodManager is null) && context is Activity)
            {
                var activity = context as Activity;
                // If nothing has focus the token is null; focus is then cleared from the whole
                // window, not just one view.
                var windowToken = activity.CurrentFocus?.WindowToken;

                inputMethodManager.HideSoftInputFromWindow(windowToken, HideSoftInputFlags.None);
                activity.Window.DecorView.ClearFocus();
            }
        }

        public void ShowKeyboard()
        {
            var ctx = Forms.Context;
            var inputMethodManager = ctx.GetSystemService(Context.InputMethodService) as InputMethodManager;
            if (!(inputMethodManager is null) && ctx is Activity)
            {
                // A toggle rather than a plain show, so calling it while the keyboard is already
                // visible can hide it, limited by the ImplicitOnly hide flag.
                inputMethodManager.ToggleSoftInput(ShowFlags.Forced, HideSoftInputFlags.ImplicitOnly);
            }
        }
    }
}
