/*
 * Landscape launcher activity that gates entry to MainActivity on storage permissions. A second
 * instance launched into an existing task finishes at once. On each start, if external storage is
 * mounted, it either requests any missing permissions or launches MainActivity. When permissions
 * come back, it launches MainActivity if all are granted, and otherwise opens the app's settings
 * page and finishes.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Runtime;
using AndroidX.AppCompat.App;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using Java.Lang;
using Xamarin.Essentials;
using System;
using Xamarin.Forms;
using Console = System.Console;
using Exception = System.Exception;
using Debug = System.Diagnostics.Debug;
using String = System.String;

namespace RalroNex.Droid
{
    [Activity(Label = "GARTAREL Controller", Theme = "@style/MyTheme.Splash", MainLauncher = true, Immersive = true, ScreenOrientation = ScreenOrientation.Landscape)]
    public class SplashScreenActivity : AppCompatActivity
    {
        protected override void OnCreate(Android.OS.Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Calling Finish inside OnCreate makes Android go straight to destruction, so
            // OnStart's permission flow does not run for the duplicate instance.
            if (!IsTaskRoot)
            {
                // Android launched another instance of the root activity into an existing task
                // so just quietly finish and go away, dropping the user back into the activity
                // at the top of the stack (ie. the last state of this task)
                Finish();
            }
        }

        protected override void OnResume()
        {
            base.OnResume();
        }

        public override void OnBackPressed()
        {
            base.OnBackPressed();
        }

        protected override void OnStop()
        {
            base.OnStop();
        }

        private bool PermissionsGranted()
        {
            // Stops at the first permission not granted; an empty list counts as granted.
            foreach (var p in FsHandler.PERMISSIONS_TO_REQUEST)
            {
                if (ContextCompat.CheckSelfPermission(this, p) != Permission.Granted)
                {
                    return false;
                }
            }

            return true;
        }

        protected override void OnStart()
        {
            base.OnStart();

            // When storage is not mounted, neither branch runs and the splash stays shown.
            if (global::Android.OS.Environment.ExternalStorageState == global::Android.OS.Environment.MediaMounted)
            {
                if (!PermissionsGranted())
                {
                    this.ShouldShowRequestPermissionRationale(global::Android.Manifest.Permission.WriteExternalStorage);
                    base.RequestPermissions(FsHandler.PERMISSIONS_TO_REQUEST, FsHandler.RC_WRITE_EXTERNAL_STORAGE_PERMISSION);
                }
                else
                {
                    // OnStart runs every time the activity becomes visible again, so each return
                    // here launches MainActivity anew.
                    StartActivity(new Intent(this, typeof(MainActivity)));
                }
            }
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            // Forwarding lets Xamarin.Essentials complete its own pending permission requests.
            Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            // This rechecks the real permission state rather than grantResults, so any permission
            // still missing leads to the settings page.
            if (PermissionsGranted())
            {
                StartActivity(new Intent(this, typeof(MainActivity)));
            }
            else
            {
                AppInfo.ShowSettingsUI();
                Finish();
            }
        }
    }
}
