// Stand-in for the Android host (Mono.Android and AndroidX: app, content, OS, media, Bluetooth):
// no Android is on these machines. Activities and services are plain classes whose lifecycles
// ActivityThread runs on the main loop (Xamarin.Forms.Platform.Android.MainLoop), as Android's own
// main thread does. Toast, Log, notifications and permission requests print to stdout; permissions
// are granted; external storage is the folder named by RALRONEX_STORAGE (default ./storage).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Util;
using Xamarin.Forms.Platform.Android;

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
            public const string Camera = "android.permission.CAMERA";
            public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
            public const string RecordAudio = "android.permission.RECORD_AUDIO";
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
        }
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.Property)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }

    public static class ResourceIdManager
    {
        // The designer's ids are already constants here; nothing to update.
        public static void UpdateIdValues()
        {
        }
    }
}

namespace Android.OS
{
    public interface IBinder
    {
    }

    public class Bundle : Java.Lang.Object
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public bool ContainsKey(string key) => _values.ContainsKey(key);

        public void PutBoolean(string key, bool value) => _values[key] = value;

        public bool GetBoolean(string key, bool defaultValue)
        {
            return _values.TryGetValue(key, out var value) && value is bool b ? b : defaultValue;
        }
    }

    public enum BuildVersionCodes
    {
        M = 23,
        N = 24,
        NMr1 = 25,
        O = 26,
        OMr1 = 27,
        P = 28,
        Q = 29,
        R = 30,
    }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// The API level is fixed at 30 and the release at "11" in this stub, whereas Android
            /// reports the level and release of the device the app runs on.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.R;

            public static string Release => "11";
        }
    }

    public static class Environment
    {
        public const string MediaMounted = "mounted";

        /// <summary>The folder named by RALRONEX_STORAGE (default ./storage), created on first use.</summary>
        public static Java.IO.File ExternalStorageDirectory
        {
            get
            {
                var path = System.Environment.GetEnvironmentVariable("RALRONEX_STORAGE");
                if (string.IsNullOrEmpty(path))
                    path = "storage";
                path = Path.GetFullPath(path);
                Directory.CreateDirectory(path);
                return new Java.IO.File(path);
            }
        }

        /// <summary>
        /// Storage always reads as mounted here; Android reports the storage's real state, which
        /// can also be unmounted, removed or read-only.
        /// </summary>
        public static string ExternalStorageState => MediaMounted;
    }

    /// <summary>Posts work to the main loop, as a Handler made on Android's main thread does.</summary>
    public class Handler : Java.Lang.Object
    {
        public bool Post(Action action)
        {
            MainLoop.Post(action, TimeSpan.Zero, this);
            return true;
        }

        public bool PostDelayed(Action action, long delayMillis)
        {
            MainLoop.Post(action, TimeSpan.FromMilliseconds(Math.Max(0, delayMillis)), this);
            return true;
        }

        public void RemoveCallbacks(Action action)
        {
            MainLoop.Remove(this, action);
        }
    }
}

namespace Android.Util
{
    public static class Log
    {
        public static int Debug(string tag, string msg) => Print("D", tag, msg);

        public static int Info(string tag, string msg) => Print("I", tag, msg);

        public static int Warn(string tag, string msg) => Print("W", tag, msg);

        public static int Error(string tag, string msg) => Print("E", tag, msg);

        private static int Print(string level, string tag, string msg)
        {
            var line = $"[log] {level}/{tag}: {msg}";
            Console.WriteLine(line);
            return line.Length;
        }
    }

    public enum DisplayMetricsDensity
    {
        Low = 120,
        Medium = 160,
        Tv = 213,
        High = 240,
        Xhigh = 320,
        Xxhigh = 480,
    }

    public class DisplayMetrics : Java.Lang.Object
    {
        public int WidthPixels { get; set; }
        public int HeightPixels { get; set; }
        public DisplayMetricsDensity DensityDpi { get; set; }
        public float Density { get; set; }
        public float ScaledDensity { get; set; }
        public float Xdpi { get; set; }
        public float Ydpi { get; set; }
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        private readonly string _text;

        private Uri(string text)
        {
            _text = text;
        }

        public static Uri Parse(string uriString) => new Uri(uriString);

        public override string ToString() => _text;
    }
}

namespace Android.Content
{
    [Flags]
    public enum ActivityFlags
    {
        ClearTask = 0x8000,
        ClearTop = 0x4000000,
        NewTask = 0x10000000,
        SingleTop = 0x20000000,
    }

    public sealed class ComponentName : Java.Lang.Object
    {
        public ComponentName(string packageName, string className)
        {
            PackageName = packageName;
            ClassName = className;
        }

        public string PackageName { get; }
        public string ClassName { get; }
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ActionView = "android.intent.action.VIEW";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string CategoryLauncher = "android.intent.category.LAUNCHER";

        private Android.Net.Uri _data;

        public Intent()
        {
        }

        public Intent(string action)
        {
            Action = action;
        }

        /// <summary>
        /// The context argument is ignored and only the class is kept, while Android builds a
        /// component name from the context's package and the class.
        /// </summary>
        public Intent(Context packageContext, Type type)
        {
            ComponentType = type;
        }

        /// <summary>The activity or service class the intent names, if any.</summary>
        public Type ComponentType { get; set; }

        public string Action { get; set; }

        public ActivityFlags Flags { get; set; }

        /// <summary>
        /// Extras is never null here, even when nothing was put; Android's getExtras returns null
        /// for an intent without extras, so a caller's null branch never runs in this stub.
        /// </summary>
        public Bundle Extras { get; } = new Bundle();

        public string DataString => _data?.ToString();

        public Intent SetAction(string action)
        {
            Action = action;
            return this;
        }

        public Intent SetData(Android.Net.Uri data)
        {
            _data = data;
            return this;
        }

        public Intent SetFlags(ActivityFlags flags)
        {
            Flags = flags;
            return this;
        }

        public Intent PutExtra(string name, bool value)
        {
            Extras.PutBoolean(name, value);
            return this;
        }

        public bool GetBooleanExtra(string name, bool defaultValue) => Extras.GetBoolean(name, defaultValue);

        public override string ToString()
        {
            return $"Intent {{ act={Action ?? "-"} cmp={ComponentType?.FullName ?? "-"} dat={DataString ?? "-"} }}";
        }
    }

    public abstract class Context : Java.Lang.Object
    {
        public const string AudioService = "audio";
        public const string BluetoothService = "bluetooth";
        public const string InputMethodService = "input_method";
        public const string NotificationService = "notification";
        public const string WindowService = "window";

        private static readonly Dictionary<string, Java.Lang.Object> SystemServices = new Dictionary<string, Java.Lang.Object>();

        public Context ApplicationContext => Application.Context;

        public Resources Resources => Resources.App;

        public AssetManager Assets => AssetManager.App;

        public PackageManager PackageManager => PackageManager.App;

        public string PackageName => PackageManager.AppPackageName;

        public ApplicationInfo ApplicationInfo => PackageManager.AppInfo;

        public Java.IO.File CacheDir => AppDirectory("cache");

        public Java.IO.File FilesDir => AppDirectory("files");

        public virtual Java.Lang.Object GetSystemService(string name)
        {
            lock (SystemServices)
            {
                if (!SystemServices.TryGetValue(name, out var service))
                {
                    service = name switch
                    {
                        AudioService => new Android.Media.AudioManager(),
                        BluetoothService => new Android.Bluetooth.BluetoothManager(),
                        InputMethodService => new Android.Views.InputMethods.InputMethodManager(),
                        NotificationService => new NotificationManager(),
                        WindowService => new Android.Views.WindowManager(),
                        _ => null,
                    };
                    SystemServices[name] = service;
                }
                return service;
            }
        }

        public string GetString(int resId) => Resources.GetString(resId);

        /// <summary>
        /// Every permission reads as granted in this stub, so a caller's denied branch never runs;
        /// Android returns Denied for any permission the user has not granted.
        /// </summary>
        public Permission CheckSelfPermission(string permission) => Permission.Granted;

        public virtual void StartActivity(Intent intent) => ActivityThread.StartActivity(intent);

        public virtual ComponentName StartService(Intent service) => ActivityThread.StartService(service, false);

        public virtual ComponentName StartForegroundService(Intent service) => ActivityThread.StartService(service, true);

        // Internal app storage (Android's /data/data/<package>) lives in the temp folder.
        private static Java.IO.File AppDirectory(string name)
        {
            var path = Path.Combine(Path.GetTempPath(), "ralronex-app", name);
            Directory.CreateDirectory(path);
            return new Java.IO.File(path);
        }
    }
}

namespace Android.Content.PM
{
    public enum Permission
    {
        Denied = -1,
        Granted = 0,
    }

    public enum ScreenOrientation
    {
        Unspecified = -1,
        Landscape = 0,
        Portrait = 1,
        Sensor = 4,
        SensorLandscape = 6,
        SensorPortrait = 7,
    }

    public enum LaunchMode
    {
        Multiple = 0,
        SingleTop = 1,
        SingleTask = 2,
        SingleInstance = 3,
    }

    [Flags]
    public enum PackageInfoFlags
    {
        Activities = 1,
        MetaData = 128,
    }

    [Flags]
    public enum ApplicationInfoFlags
    {
        Debuggable = 2,
    }

    public class ApplicationInfo : Java.Lang.Object
    {
        public ApplicationInfoFlags Flags { get; set; }
    }

    public class PackageInfo : Java.Lang.Object
    {
        public string PackageName { get; set; }
        public string VersionName { get; set; }
        public long LongVersionCode { get; set; }
    }

    /// <summary>The installed app is the assembly holding the launched activities.</summary>
    public class PackageManager : Java.Lang.Object
    {
        internal static readonly PackageManager App = new PackageManager();

        internal static Assembly AppAssembly => ActivityThread.AppAssembly ?? Assembly.GetEntryAssembly();

        internal static string AppPackageName => AppAssembly?.GetName().Name ?? "app";

        // A Debug build of the app is debuggable, as Android's build tools mark its manifest.
        internal static ApplicationInfo AppInfo => new ApplicationInfo
        {
            Flags = AppAssembly?.GetCustomAttribute<System.Diagnostics.DebuggableAttribute>()?.IsJITTrackingEnabled == true ? ApplicationInfoFlags.Debuggable : 0,
        };

        /// <summary>
        /// Any package name gives the running app's version here, and the flags are ignored;
        /// Android throws NameNotFoundException for a package that is not installed. The version
        /// code comes from the assembly version: 2.3.4 gives 2*10000 + 3*100 + 4 = 20304.
        /// </summary>
        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            var assembly = AppAssembly;
            var version = assembly?.GetName().Version ?? new Version(1, 0);
            var informational = assembly?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            return new PackageInfo
            {
                PackageName = packageName,
                VersionName = informational?.Split('+')[0] ?? version.ToString(3),
                LongVersionCode = version.Major * 10000L + version.Minor * 100 + Math.Max(0, version.Build),
            };
        }
    }
}

namespace Android.Content.Res
{
    /// <summary>
    /// Resource lookups. An id is named through the app's Resource designer class
    /// (Resource.String and friends, found by reflection); string values come from
    /// Resources/values/*.xml beside the app's assemblies; a name without a value gives the name.
    /// </summary>
    public class Resources : Java.Lang.Object
    {
        internal static readonly Resources App = new Resources();

        private Dictionary<string, string> _strings;

        public DisplayMetrics DisplayMetrics
        {
            get
            {
                var metrics = new DisplayMetrics();
                Android.Views.Display.Default.GetMetrics(metrics);
                return metrics;
            }
        }

        public string GetString(int id)
        {
            var name = FindName(id, "String") ?? throw new NotFoundException("String resource ID #0x" + id.ToString("x"));
            lock (this)
            {
                _strings ??= LoadStrings();
            }
            return _strings.TryGetValue(name, out var value) ? value : name;
        }

        private static string FindName(int id, string kind)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic))
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(t => t != null).ToArray();
                }
                foreach (var type in types)
                {
                    if (type.Name != kind || type.DeclaringType?.Name != "Resource")
                        continue;
                    var field = type.GetFields(BindingFlags.Public | BindingFlags.Static)
                        .FirstOrDefault(f => f.IsLiteral && f.FieldType == typeof(int) && (int)f.GetRawConstantValue() == id);
                    if (field != null)
                        return field.Name;
                }
            }
            return null;
        }

        private static Dictionary<string, string> LoadStrings()
        {
            var strings = new Dictionary<string, string>();
            var folder = Path.Combine(AppContext.BaseDirectory, "Resources", "values");
            if (!Directory.Exists(folder))
                return strings;
            foreach (var file in Directory.GetFiles(folder, "*.xml"))
            {
                foreach (var element in XDocument.Load(file).Root?.Elements("string") ?? Enumerable.Empty<XElement>())
                {
                    var name = (string)element.Attribute("name");
                    if (name != null)
                        strings[name] = element.Value;
                }
            }
            return strings;
        }

        public class NotFoundException : Java.Lang.Exception
        {
            public NotFoundException(string message) : base(message)
            {
            }
        }
    }

    /// <summary>The app's assets: files under Assets/ beside the app's assemblies.</summary>
    public class AssetManager : Java.Lang.Object
    {
        internal static readonly AssetManager App = new AssetManager();

        public Stream Open(string fileName)
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Assets", fileName);
            if (!System.IO.File.Exists(path))
                throw new Java.IO.FileNotFoundException(fileName);
            return System.IO.File.OpenRead(path);
        }
    }
}

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public bool Immersive { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
        public LaunchMode LaunchMode { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class ServiceAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
            Actions = actions;
        }

        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public string DataScheme { get; set; }
        public string DataHost { get; set; }
        public string DataPathPrefix { get; set; }
    }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public sealed class MetaDataAttribute : Attribute
    {
        public MetaDataAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public string Value { get; set; }
        public string Resource { get; set; }
    }

    public class Application : Context
    {
        private static Application _context;

        /// <summary>The application context.</summary>
        public static Context Context
        {
            get
            {
                lock (typeof(Application))
                {
                    return _context ??= new Application();
                }
            }
        }
    }

    public class Activity : Context
    {
        internal enum State
        {
            New,
            Created,
            Started,
            Resumed,
            Paused,
            Stopped,
            Destroyed,
        }

        private Android.Views.Window _window;

        internal State LifecycleState { get; set; }

        public Intent Intent { get; set; } = new Intent();

        public bool IsFinishing { get; internal set; }

        public bool IsTaskRoot => ActivityThread.IsRoot(this);

        public Android.Views.Window Window => _window ??= new Android.Views.Window();

        public Android.Views.IWindowManager WindowManager => (Android.Views.IWindowManager)GetSystemService(WindowService);

        /// <summary>The focused view; nothing takes focus here.</summary>
        public Android.Views.View CurrentFocus => null;

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnRestart()
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnStop()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        protected virtual void OnNewIntent(Intent intent)
        {
        }

        public virtual void OnBackPressed()
        {
            Finish();
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }

        public void Finish()
        {
            ActivityThread.Finish(this);
        }

        /// <summary>
        /// Always false in this stub; Android returns true once the user has denied the permission
        /// without asking not to be asked again.
        /// </summary>
        public bool ShouldShowRequestPermissionRationale(string permission) => false;

        /// <summary>Every permission is granted; the answer arrives later on the main loop, as on Android.</summary>
        public void RequestPermissions(string[] permissions, int requestCode)
        {
            Console.WriteLine($"[permission] request {requestCode}: {string.Join(", ", permissions)} -> granted");
            var results = permissions.Select(p => Permission.Granted).ToArray();
            MainLoop.Post(() => OnRequestPermissionsResult(requestCode, permissions, results));
        }

        internal void PerformCreate(Bundle savedInstanceState) => OnCreate(savedInstanceState);

        internal void PerformStart() => OnStart();

        internal void PerformRestart() => OnRestart();

        internal void PerformResume() => OnResume();

        internal void PerformPause() => OnPause();

        internal void PerformStop() => OnStop();

        internal void PerformDestroy() => OnDestroy();

        internal void PerformNewIntent(Intent intent) => OnNewIntent(intent);
    }

    public enum StartCommandResult
    {
        StickyCompatibility = 0,
        Sticky = 1,
        NotSticky = 2,
        RedeliverIntent = 3,
    }

    [Flags]
    public enum StartCommandFlags
    {
        Redelivery = 1,
        Retry = 2,
    }

    public enum StopForegroundFlags
    {
        Remove = 1,
        Detach = 2,
    }

    public abstract class Service : Context
    {
        internal bool IsForeground { get; private set; }

        public abstract IBinder OnBind(Intent intent);

        public virtual void OnCreate()
        {
        }

        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            return StartCommandResult.Sticky;
        }

        public virtual void OnTaskRemoved(Intent rootIntent)
        {
        }

        public virtual void OnDestroy()
        {
        }

        public void StartForeground(int id, Notification notification)
        {
            IsForeground = true;
            Console.WriteLine($"[notification] {id} (foreground {GetType().Name}): {notification}");
        }

        public void StopForeground(bool removeNotification)
        {
            StopForeground(removeNotification ? StopForegroundFlags.Remove : StopForegroundFlags.Detach);
        }

        public void StopForeground(StopForegroundFlags flags)
        {
            IsForeground = false;
        }

        public void StopSelf()
        {
            ActivityThread.StopService(this);
        }
    }

    public enum NotificationImportance
    {
        None = 0,
        Min = 1,
        Low = 2,
        Default = 3,
        High = 4,
    }

    public class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            Id = id;
            Name = name;
            Importance = importance;
        }

        public string Id { get; }
        public string Name { get; }
        public NotificationImportance Importance { get; }
        public string Description { get; set; }

        public void SetSound(Android.Net.Uri sound, Android.Media.AudioAttributes audioAttributes)
        {
        }
    }

    public class Notification : Java.Lang.Object
    {
        private Notification()
        {
        }

        public string ChannelId { get; private set; }
        public string Title { get; private set; }
        public string Text { get; private set; }
        public bool Ongoing { get; private set; }

        public override string ToString() => $"{Title} - {Text}";

        public class Builder : Java.Lang.Object
        {
            private readonly Notification _notification = new Notification();

            public Builder(Context context, string channelId)
            {
                _notification.ChannelId = channelId;
            }

            public Builder SetContentTitle(string title)
            {
                _notification.Title = title;
                return this;
            }

            public Builder SetContentText(string text)
            {
                _notification.Text = text;
                return this;
            }

            /// <summary>
            /// The icon is ignored in this stub; Android will not post a notification that has no
            /// valid small icon.
            /// </summary>
            public Builder SetSmallIcon(int icon) => this;

            /// <summary>
            /// The pending intent is dropped here; on Android it is what opens when the user taps
            /// the notification.
            /// </summary>
            public Builder SetContentIntent(PendingIntent intent) => this;

            public Builder SetOngoing(bool ongoing)
            {
                _notification.Ongoing = ongoing;
                return this;
            }

            /// <summary>
            /// Each call returns the same Notification object, so builder setters called afterwards
            /// change notifications already built; Android's build makes a new Notification each
            /// time.
            /// </summary>
            public Notification Build() => _notification;
        }
    }

    public class NotificationManager : Java.Lang.Object
    {
        /// <summary>
        /// Channels are not recorded in this stub, so importance and sound have no effect; Android
        /// registers the channel, and from API 26 it does not show a notification posted to an
        /// unregistered channel.
        /// </summary>
        public void CreateNotificationChannel(NotificationChannel channel)
        {
        }

        public void Notify(int id, Notification notification)
        {
            Console.WriteLine($"[notification] {id}: {notification}");
        }

        /// <summary>
        /// Cancel does nothing here; Android removes the notification with that id.
        /// </summary>
        public void Cancel(int id)
        {
        }
    }

    [Flags]
    public enum PendingIntentFlags
    {
        Immutable = 0x4000000,
        UpdateCurrent = 0x8000000,
        CancelCurrent = 0x10000000,
        NoCreate = 0x20000000,
        OneShot = 0x40000000,
    }

    public sealed class PendingIntent : Java.Lang.Object
    {
        private PendingIntent(Intent intent)
        {
            Intent = intent;
        }

        internal Intent Intent { get; }

        /// <summary>
        /// The request code and flags are ignored, so NoCreate never yields null and each call
        /// gives a new object; Android matches an existing pending intent by those values.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            return new PendingIntent(intent);
        }
    }

    /// <summary>
    /// Android's part in the app's life, for the host: creates the activities and services that
    /// intents name and runs their lifecycle methods on the main loop. Context.StartActivity,
    /// StartService, StartForegroundService, Activity.Finish and Service.StopSelf come here.
    /// The host launches the first activity with Launch (on the main loop), delivers the back key
    /// with PressBack and ends with RemoveTask.
    /// </summary>
    public static class ActivityThread
    {
        private static readonly List<Activity> Stack = new List<Activity>();
        private static readonly List<Service> RunningServices = new List<Service>();
        private static int _lastStartId;

        internal static Assembly AppAssembly { get; private set; }

        /// <summary>The activity on top of the back stack, or null.</summary>
        public static Activity TopActivity
        {
            get
            {
                lock (Stack)
                {
                    return Stack.LastOrDefault();
                }
            }
        }

        public static IReadOnlyList<Activity> Activities
        {
            get
            {
                lock (Stack)
                {
                    return Stack.ToArray();
                }
            }
        }

        public static IReadOnlyList<Service> Services
        {
            get
            {
                lock (RunningServices)
                {
                    return RunningServices.ToArray();
                }
            }
        }

        /// <summary>The class marked [Activity(MainLauncher = true)] in the given assemblies.</summary>
        public static Type FindMainLauncher(IEnumerable<Assembly> assemblies)
        {
            return assemblies.SelectMany(SafeTypes)
                .FirstOrDefault(t => typeof(Activity).IsAssignableFrom(t) && t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
        }

        /// <summary>Creates the activity and runs OnCreate, OnStart, OnResume. Call it on the main loop.</summary>
        public static Activity Launch(Type activityType, Intent intent = null)
        {
            intent ??= new Intent(Intent.ActionMain);
            intent.ComponentType = activityType;
            return StartNow(intent);
        }

        /// <summary>Delivers the back key to the top activity. Call it on the main loop.</summary>
        public static void PressBack()
        {
            TopActivity?.OnBackPressed();
        }

        /// <summary>
        /// Removes the app's task as Android does when the user swipes it away: OnTaskRemoved on each
        /// running service, then the activities (top first) and the services that are left are
        /// destroyed. Call it on the main loop.
        /// </summary>
        public static void RemoveTask()
        {
            var rootIntent = Activities.FirstOrDefault()?.Intent;
            foreach (var service in Services)
                service.OnTaskRemoved(rootIntent);
            foreach (var activity in Activities.Reverse())
                Destroy(activity);
            foreach (var service in Services)
                StopNow(service);
        }

        internal static bool IsRoot(Activity activity)
        {
            lock (Stack)
            {
                return Stack.Count > 0 && Stack[0] == activity;
            }
        }

        internal static void StartActivity(Intent intent)
        {
            Console.WriteLine($"[android] start activity {intent.ComponentType?.FullName ?? intent.Action}");
            MainLoop.Post(() => StartNow(intent));
        }

        internal static ComponentName StartService(Intent intent, bool foreground)
        {
            var type = intent.ComponentType;
            Console.WriteLine($"[android] start {(foreground ? "foreground " : "")}service {type?.FullName ?? intent.Action}");
            if (type == null || !typeof(Service).IsAssignableFrom(type))
                return null;
            MainLoop.Post(() =>
            {
                Service service;
                lock (RunningServices)
                {
                    service = RunningServices.FirstOrDefault(s => s.GetType() == type);
                }
                if (service == null)
                {
                    service = (Service)Activator.CreateInstance(type);
                    lock (RunningServices)
                    {
                        RunningServices.Add(service);
                    }
                    service.OnCreate();
                }
                service.OnStartCommand(intent, 0, ++_lastStartId);
            });
            return new ComponentName(PackageManager.AppPackageName, type.FullName);
        }

        internal static void StopService(Service service)
        {
            MainLoop.Post(() => StopNow(service));
        }

        internal static void Finish(Activity activity)
        {
            if (activity.IsFinishing)
                return;
            activity.IsFinishing = true;
            MainLoop.Post(() =>
            {
                var wasTop = TopActivity == activity;
                Destroy(activity);
                var top = TopActivity;
                if (wasTop && top != null && top.LifecycleState != Activity.State.Resumed)
                {
                    if (top.LifecycleState == Activity.State.Stopped)
                    {
                        top.PerformRestart();
                        top.PerformStart();
                    }
                    top.PerformResume();
                    top.LifecycleState = Activity.State.Resumed;
                }
            });
        }

        /// <summary>
        /// The intent's flags are never read in this stub, so ClearTop, ClearTask and NewTask do
        /// not clear activities and every start pushes onto the one stack; Android clears
        /// activities as those flags ask.
        /// </summary>
        private static Activity StartNow(Intent intent)
        {
            var type = intent.ComponentType;
            if (type == null || !typeof(Activity).IsAssignableFrom(type))
            {
                Console.WriteLine($"[android] no activity handles {intent}");
                return null;
            }
            AppAssembly ??= type.Assembly;

            var previous = TopActivity;
            // Only SingleTop changes anything here, and only when the same class is on top;
            // SingleTask and SingleInstance start a new instance like Multiple, while Android
            // reuses an existing instance.
            var launchMode = type.GetCustomAttribute<ActivityAttribute>()?.LaunchMode ?? LaunchMode.Multiple;
            if (previous != null && previous.GetType() == type && launchMode == LaunchMode.SingleTop)
            {
                previous.PerformNewIntent(intent);
                return previous;
            }

            if (previous != null && previous.LifecycleState == Activity.State.Resumed)
            {
                previous.PerformPause();
                previous.LifecycleState = Activity.State.Paused;
            }

            var activity = (Activity)Activator.CreateInstance(type);
            activity.Intent = intent;
            lock (Stack)
            {
                Stack.Add(activity);
            }
            activity.PerformCreate(null);
            activity.LifecycleState = Activity.State.Created;
            // An activity that finishes inside OnCreate gets no OnStart or OnResume.
            if (!activity.IsFinishing)
            {
                activity.PerformStart();
                activity.LifecycleState = Activity.State.Started;
                activity.PerformResume();
                activity.LifecycleState = Activity.State.Resumed;
            }

            if (previous != null && previous.LifecycleState == Activity.State.Paused)
            {
                previous.PerformStop();
                previous.LifecycleState = Activity.State.Stopped;
            }
            return activity;
        }

        private static void Destroy(Activity activity)
        {
            lock (Stack)
            {
                if (!Stack.Contains(activity))
                    return;
            }
            if (activity.LifecycleState == Activity.State.Resumed)
            {
                activity.PerformPause();
                activity.LifecycleState = Activity.State.Paused;
            }
            if (activity.LifecycleState == Activity.State.Started || activity.LifecycleState == Activity.State.Paused)
            {
                activity.PerformStop();
                activity.LifecycleState = Activity.State.Stopped;
            }
            activity.PerformDestroy();
            activity.LifecycleState = Activity.State.Destroyed;
            lock (Stack)
            {
                Stack.Remove(activity);
            }
            Console.WriteLine($"[android] activity {activity.GetType().FullName} destroyed");
        }

        private static void StopNow(Service service)
        {
            lock (RunningServices)
            {
                if (!RunningServices.Remove(service))
                    return;
            }
            Console.WriteLine($"[android] stop service {service.GetType().FullName}");
            service.OnDestroy();
        }

        private static IEnumerable<Type> SafeTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }
    }
}

namespace Android.Media
{
    public class AudioAttributes : Java.Lang.Object
    {
    }

    public enum RingerMode
    {
        Silent = 0,
        Vibrate = 1,
        Normal = 2,
    }

    public class AudioManager : Java.Lang.Object
    {
        public RingerMode RingerMode { get; set; } = RingerMode.Normal;
    }

    public enum MediaActionSoundType
    {
        ShutterClick = 0,
        FocusComplete = 1,
        StartVideoRecording = 2,
        StopVideoRecording = 3,
    }

    /// <summary>No speaker here: playing a sound prints its name.</summary>
    public class MediaActionSound : Java.Lang.Object
    {
        public void Load(MediaActionSoundType soundName)
        {
        }

        public void Play(MediaActionSoundType soundName)
        {
            Console.WriteLine($"[sound] {soundName}");
        }
    }
}

namespace Android.Bluetooth
{
    public enum Bond
    {
        None = 10,
        Bonding = 11,
        Bonded = 12,
    }

    public class BluetoothManager : Java.Lang.Object
    {
        public BluetoothAdapter Adapter => BluetoothAdapter.DefaultAdapter;
    }

    /// <summary>A switched-on adapter with no paired device and none in range.</summary>
    public sealed class BluetoothAdapter : Java.Lang.Object
    {
        private BluetoothAdapter()
        {
        }

        public static BluetoothAdapter DefaultAdapter { get; } = new BluetoothAdapter();

        public bool IsEnabled => true;

        public bool IsDiscovering => false;

        public string Name => "tablet";

        public ICollection<BluetoothDevice> BondedDevices => new List<BluetoothDevice>();

        /// <summary>
        /// Discovery never starts in this stub, so no device is ever found; Android returns true
        /// when scanning begins and then reports the devices it finds.
        /// </summary>
        public bool StartDiscovery() => false;

        public bool CancelDiscovery() => true;

        /// <summary>
        /// Any text is taken as an address in this stub; Android throws IllegalArgumentException
        /// when the address is not a valid Bluetooth hardware address.
        /// </summary>
        public BluetoothDevice GetRemoteDevice(string address) => new BluetoothDevice(address);
    }

    public sealed class BluetoothDevice : Java.Lang.Object
    {
        internal BluetoothDevice(string address)
        {
            Address = address;
        }

        public string Address { get; }

        public string Name => null;

        public Bond BondState => Bond.None;

        public BluetoothSocket CreateRfcommSocketToServiceRecord(Java.Util.UUID uuid) => new BluetoothSocket(this);

        public BluetoothSocket CreateInsecureRfcommSocketToServiceRecord(Java.Util.UUID uuid) => new BluetoothSocket(this);
    }

    public sealed class BluetoothSocket : Java.Lang.Object
    {
        internal BluetoothSocket(BluetoothDevice device)
        {
            RemoteDevice = device;
        }

        public BluetoothDevice RemoteDevice { get; }

        public bool IsConnected => false;

        public Stream InputStream => Stream.Null;

        public Stream OutputStream => Stream.Null;

        /// <summary>
        /// Connect always throws here, since no device is ever in range; on Android it succeeds
        /// when the remote device accepts the connection.
        /// </summary>
        public void Connect()
        {
            throw new Java.IO.IOException($"read failed, socket might closed or timeout: no device {RemoteDevice.Address} in range");
        }

        public Task ConnectAsync() => Task.Run(Connect);

        public void Close()
        {
        }
    }
}

namespace AndroidX.AppCompat.App
{
    public class AppCompatActivity : Activity
    {
    }
}

namespace AndroidX.Core.App
{
    // Imported by the Droid code; no member is called.
    public static class ActivityCompat
    {
    }
}

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        public static Permission CheckSelfPermission(Context context, string permission)
        {
            return context.CheckSelfPermission(permission);
        }
    }
}
