/*
 * The main Android activity. It registers platform services, initialises the Forms app and its
 * plugins, records screen size in Globals, starts the Bluetooth and UDP services and forwards
 * login callback URLs. Unhandled and unobserved exceptions are written to logcat and to a log file
 * named per launch under external storage. In OnCreate, the log path and static Instance are set
 * before the app is loaded, and Forms is initialised before LoadApplication.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Webkit;
using RalroNex.Interfaces;
using MediaManager;
using Rg.Plugins.Popup;
using Xamarin.Essentials;

namespace RalroNex.Droid
{
    /// <summary>
    /// SingleTop together with the intent filter means a URL matching the Auth0Service scheme, host
    /// and path reaches a running instance through OnNewIntent.
    /// </summary>
    [Activity(Label = "GARTAREL Controller", Icon = "@drawable/icon",  Theme = "@style/MainTheme",  MainLauncher = false, ScreenOrientation = ScreenOrientation.SensorLandscape, LaunchMode = LaunchMode.SingleTop)]
    [IntentFilter(new[] { Android.Content.Intent.ActionView },
    Categories = new[] { Android.Content.Intent.CategoryDefault,
   Android.Content.Intent.CategoryBrowsable},
    DataScheme = Auth0Service.CALLBACK_SCHEME,
    DataHost = Auth0Service.DOMAIN,
    DataPathPrefix = Auth0Service.LOGIN_CALLBACK_PATH)]
    public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        private bool isStartedLongRunning;
        private bool isStartedUdp;
        static readonly string TAG = typeof(MainActivity).FullName;
        // Static, so it points to the most recently created activity.
        public static Context Instance;
        private static string ErrorFilePath = "";

        protected override void OnCreate(Bundle savedInstanceState)
        {
            // Layout resources are set before base.OnCreate so that the Forms toolbar and tabs use
            // them.
            TabLayoutResource = Resource.Layout.Tabbar;
            ToolbarResource = Resource.Layout.Toolbar;
            base.OnCreate(savedInstanceState);

            global::Xamarin.Forms.DependencyService.Register<Auth0Service>();
            global::Xamarin.Forms.DependencyService.Register<Toaster>();
            global::Xamarin.Forms.DependencyService.Register<FsHandler>();
            global::Xamarin.Forms.DependencyService.Register<AppVersion>();

            // The launch intent also goes to the login mediator, so a cold start from a callback
            // URL is handled.
            OnNewIntent(Intent);

            if (savedInstanceState != null)
            {
                // Restored from the bundle when the activity is recreated; each flag is false if
                // the key is missing.
                isStartedLongRunning = savedInstanceState.GetBoolean("has_long_running_service_been_started", false);
                isStartedUdp = savedInstanceState.GetBoolean("has_udp_service_been_started", false);
            }

            CheckIfTablet();
            // Number and date formatting follow en-GB whatever the device locale is.
            CultureInfo.CurrentCulture = new CultureInfo("en-GB");
            Popup.Init(this, savedInstanceState);
            UserDialogs.Init(this);
            // The tick count gives each launch's crash log its own file name.
            var uniqueFileName = string.Concat("appcrash.", DateTime.UtcNow.Ticks.ToString(), ".log");
            ErrorFilePath = Path.Combine(Android.OS.Environment.ExternalStorageDirectory.AbsolutePath,
                    "OBNEVANController", "log", uniqueFileName);
            // Xamarin.Essentials
            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            // Forms
            global::Xamarin.Forms.Forms.Init(this, savedInstanceState);

            AppDomain.CurrentDomain.UnhandledException += CurrentDomainOnUnhandledException;
            TaskScheduler.UnobservedTaskException += TaskSchedulerOnUnobservedTaskException;
            Instance = this;
            if ((ApplicationInfo.Flags & ApplicationInfoFlags.Debuggable) != 0)
                WebView.SetWebContentsDebuggingEnabled(true);
            LoadApplication(new App());
            CrossMediaManager.Current.Init(this);

            // Both services are started on every OnCreate.
            StartForegroundServiceCompat<BluetoothServiceDevice>();
            StartForegroundServiceCompat<UdpService>();


        }
        
        private static void TaskSchedulerOnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs unobservedTaskExceptionEventArgs)
        {
            var exception = new Exception(nameof(TaskSchedulerOnUnobservedTaskException),
                unobservedTaskExceptionEventArgs.Exception);
            LogUnhandledException(exception);
        }

        private static void CurrentDomainOnUnhandledException(object sender,
        UnhandledExceptionEventArgs unhandledExceptionEventArgs)
        {
            var exception = new Exception(nameof(CurrentDomainOnUnhandledException),
                unhandledExceptionEventArgs.ExceptionObject as Exception);
            LogUnhandledException(exception);
        }

        // Overwrites the file at ErrorFilePath, so a later crash in the same launch replaces an
        // earlier report. Any failure while writing or logging is ignored.
        internal static void LogUnhandledException(Exception exception)
        {
            try
            {
                var errorMessage = $"Time: {DateTime.Now}\r\nError: Unhandled Exception\r\n{exception.ToString()} {System.Environment.StackTrace}";
                File.WriteAllText(ErrorFilePath, errorMessage);
                Android.Util.Log.Error("Crash Report", errorMessage);
            }
            catch (Exception)
            {
                // just suppress any error logging exceptions
            }
        }
        public void CheckIfTablet()
        {
            IWindowManager winManager = WindowManager;
            Display display = winManager.DefaultDisplay;
            DisplayMetrics displayMetrics = new DisplayMetrics();
            display.GetMetrics(displayMetrics);
            // Diagonal in inches from pixels and density: 1920x1200 at 240 dpi gives sqrt(8^2 +
            // 5^2) ≈ 9.43, which counts as a tablet.
            double x = Math.Pow(displayMetrics.WidthPixels / (double)displayMetrics.DensityDpi, 2);
            double y = Math.Pow(displayMetrics.HeightPixels / (double)displayMetrics.DensityDpi, 2);
            var diagonalInches = Math.Sqrt(x + y);
            Globals.ScreenDiagonal = diagonalInches;
            Globals.WidthPixels = displayMetrics.WidthPixels;
            Globals.HeightPixels = displayMetrics.HeightPixels;
                 
            if (diagonalInches >= 7.0)
                Globals.IsTablet = true;
            else
                Globals.IsTablet = false;
        }

        void StartForegroundServiceCompat<T>() where T : Service
        {
            Intent intent = new Intent(this, typeof(T));
            // Only the UDP service gets an action; the version check below applies to every T.
            if (typeof(T) == typeof(UdpService))
                intent.SetAction("RalroNex.action.START_UDP_SERVICE");

                // From Android 8 (API 26), a service started this way must go through
                // StartForegroundService and then call StartForeground itself.
                if (Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.O)
                {
                    StartForegroundService(intent);
                }
                else
                {
                    StartService(intent);
                }

            isStartedUdp = true;
        }

        protected override void OnDestroy()
        {
            // Blocks the UI thread for two seconds before teardown.
            Task.Delay(2000).Wait(); // in order to display shutdown message
            base.OnDestroy();
        }

        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);
            // Passes the callback URL to the OIDC client; DataString is null for an intent without
            // data.
            Auth0.OidcClient.ActivityMediator.Instance.Send(intent.DataString);
        }

        public override void OnBackPressed()
        {
            // Open popups get the back press first, and the activity's default back handling runs
            // only through this callback.
            Popup.SendBackPressed(()=>
            {
                base.OnBackPressed();
            });
        }
    }
}
