// Stand-in for the Xamarin.Essentials package (its netstandard build only throws off a device):
// Platform (the current activity) and Permissions.
using Android.App;
using Android.Content.PM;
using Android.OS;

namespace Xamarin.Essentials
{
    public static class Platform
    {
        public static Activity CurrentActivity { get; private set; }

        public static void Init(Activity activity, Bundle bundle)
        {
            CurrentActivity = activity;
        }

        // No permission request of this stand-in is ever pending, so there is nothing to complete.
        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }
    }

    // The app names this class (an alias and a `using static`) but calls none of its members.
    public static class Permissions
    {
    }
}
