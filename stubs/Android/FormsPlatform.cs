// Stand-in for the Android host (Xamarin.Forms.Platform.Android, the Forms Android platform):
// no Android is on these machines, so Forms runs headless: pages are built, bound, laid out to the
// tablet's size and told when they appear, but nothing is drawn.
//
// API for the host and the tests:
//   Xamarin.Forms.Forms.Init(Context activity, Bundle bundle)
//       Installs the headless platform (once; later calls only change Forms.Context):
//       Device.PlatformServices (main-thread queue, StartTimer, named sizes, a plain native size,
//       RuntimePlatform "Android"), Device.Info (1280x800 dp landscape, scaling 1.5), idiom
//       Tablet, the ISystemResourcesProvider that Application needs (DependencyService),
//       [ExportRenderer]/[Dependency] registration over the app's assemblies, and answers to
//       DisplayAlert / DisplayActionSheet / DisplayPromptAsync (printed; the answer is
//       DialogAnswers.Next(cancel)). If no thread runs the main loop yet, it starts the loop on
//       a background thread. activity may be null (the application context is used).
//   Xamarin.Forms.Platform.Android.MainLoop: Android's main thread (a Looper).
//       Run(CancellationToken)  runs the loop on the calling thread until the token is
//                               cancelled; takes over from a background loop if one runs.
//       Post(Action), Post(Action, TimeSpan delay)  queue work (in order; delayed work when due).
//       Invoke(Action), Invoke<T>(Func<T>)  run on the loop and wait (inline on the loop thread).
//       IsRunning, IsMainThread; UnhandledException: an exception escaping posted work goes to
//       this event, or is printed when nobody handles it, and the loop goes on.
//       The loop thread has a SynchronizationContext, so awaits there resume on the loop.
//       A host posts its start (e.g. ActivityThread.Launch) and then calls Run.
//   DialogAnswers.Enqueue(answer), DialogAnswers.Next(cancel): queued dialog answers.
//   HeadlessScreen: CurrentPage (the innermost page on screen), PageShown event (raised on the
//       loop when it changes), Size (the screen in dp), Attach(app) (what LoadApplication does
//       to the screen, for tests without an activity), Render(element), ShowOverlay/HideOverlay
//       (pages shown over the current page, such as popups). An element that comes on screen
//       gets the renderer registered for its type ([ExportRenderer]), given the element. Pages
//       not on the screen hold back their DisplayAlert requests until they are rendered, as
//       Forms does.
//   FormsAppCompatActivity.LoadApplication(app): sets Application.Current, puts app.MainPage on
//       the headless screen and runs the app's start (OnStart).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using Stopwatch = System.Diagnostics.Stopwatch;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using AndroidX.AppCompat.App;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Xamarin.Forms
{
    public static class Forms
    {
        private static readonly object Gate = new object();

        public static bool IsInitialized { get; private set; }

        /// <summary>The context given to Init (Android's obsolete global context).</summary>
        public static Context Context { get; private set; }

        public static void Init(Context activity, Bundle bundle)
        {
            lock (Gate)
            {
                Context = activity ?? global::Android.App.Application.Context;
                if (IsInitialized)
                    return;

                MainLoop.StartBackground();
                Device.PlatformServices = new HeadlessPlatformServices();
                Device.Info = new HeadlessDeviceInfo();
                Device.SetIdiom(TargetIdiom.Tablet);
                Device.SetFlowDirection(FlowDirection.LeftToRight);
                DependencyService.RegisterSingleton<ISystemResourcesProvider>(new HeadlessResourcesProvider());
                Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
                Dialogs.Subscribe();
                IsInitialized = true;
            }
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public static class MainLoop
    {
        private sealed class Work
        {
            public long Due;
            public Action Action;
            public object Owner;
        }

        private static readonly object Gate = new object();
        private static readonly List<Work> Queue = new List<Work>();
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static Thread _thread;
        private static bool _background;
        private static bool _handOver;

        public static event Action<Exception> UnhandledException;

        public static bool IsRunning
        {
            get
            {
                lock (Gate)
                {
                    return _thread != null;
                }
            }
        }

        public static bool IsMainThread => Volatile.Read(ref _thread) == Thread.CurrentThread;

        public static void Post(Action action) => Post(action, TimeSpan.Zero, null);

        public static void Post(Action action, TimeSpan delay) => Post(action, delay, null);

        public static void Invoke(Action action)
        {
            Invoke<object>(() =>
            {
                action();
                return null;
            });
        }

        public static T Invoke<T>(Func<T> func)
        {
            if (IsMainThread)
                return func();
            if (!IsRunning)
                throw new InvalidOperationException("The main loop is not running; Forms.Init starts it.");
            T result = default;
            ExceptionDispatchInfo error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(() =>
                {
                    try
                    {
                        result = func();
                    }
                    catch (Exception e)
                    {
                        error = ExceptionDispatchInfo.Capture(e);
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                done.Wait();
            }
            error?.Throw();
            return result;
        }

        public static void Run(CancellationToken cancellationToken) => RunLoop(cancellationToken, false, null);

        internal static void StartBackground()
        {
            lock (Gate)
            {
                if (_thread != null)
                    return;
            }
            using (var started = new ManualResetEventSlim())
            {
                var thread = new Thread(() => RunLoop(CancellationToken.None, true, started)) { IsBackground = true, Name = "main" };
                thread.Start();
                started.Wait();
            }
        }

        internal static void Post(Action action, TimeSpan delay, object owner)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));
            lock (Gate)
            {
                var work = new Work { Due = Clock.ElapsedMilliseconds + (long)Math.Max(0, delay.TotalMilliseconds), Action = action, Owner = owner };
                var index = Queue.Count;
                while (index > 0 && Queue[index - 1].Due > work.Due)
                    index--;
                Queue.Insert(index, work);
                Monitor.PulseAll(Gate);
            }
        }

        internal static void Remove(object owner, Action action)
        {
            lock (Gate)
            {
                Queue.RemoveAll(w => w.Owner == owner && Equals(w.Action, action));
            }
        }

        private static void RunLoop(CancellationToken cancellationToken, bool background, ManualResetEventSlim started)
        {
            lock (Gate)
            {
                while (_thread != null)
                {
                    if (background)
                    {
                        started?.Set();
                        return;
                    }
                    if (!_background)
                        throw new InvalidOperationException("The main loop already runs on another thread.");
                    _handOver = true;
                    Monitor.PulseAll(Gate);
                    Monitor.Wait(Gate);
                }
                _thread = Thread.CurrentThread;
                _background = background;
                _handOver = false;
            }
            started?.Set();

            var previousContext = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new LoopSynchronizationContext());
            var registration = cancellationToken.Register(() =>
            {
                lock (Gate)
                {
                    Monitor.PulseAll(Gate);
                }
            });
            try
            {
                while (true)
                {
                    Work work;
                    lock (Gate)
                    {
                        while (true)
                        {
                            if (cancellationToken.IsCancellationRequested || (background && _handOver))
                                return;
                            var now = Clock.ElapsedMilliseconds;
                            if (Queue.Count > 0 && Queue[0].Due <= now)
                            {
                                work = Queue[0];
                                Queue.RemoveAt(0);
                                break;
                            }
                            Monitor.Wait(Gate, Queue.Count > 0 ? (int)Math.Min(int.MaxValue, Queue[0].Due - now) : Timeout.Infinite);
                        }
                    }
                    try
                    {
                        work.Action();
                    }
                    catch (Exception e)
                    {
                        var handler = UnhandledException;
                        if (handler != null)
                            handler(e);
                        else
                            Console.WriteLine("[main] unhandled exception: " + e);
                    }
                }
            }
            finally
            {
                registration.Dispose();
                SynchronizationContext.SetSynchronizationContext(previousContext);
                lock (Gate)
                {
                    _thread = null;
                    _background = false;
                    Monitor.PulseAll(Gate);
                }
            }
        }

        private sealed class LoopSynchronizationContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => MainLoop.Post(() => d(state));

            public override void Send(SendOrPostCallback d, object state) => Invoke(() => d(state));

            public override SynchronizationContext CreateCopy() => this;
        }
    }

    /// <summary>The answers dialogs get, in order; with none queued a dialog gets its cancel choice.</summary>
    public static class DialogAnswers
    {
        private static readonly ConcurrentQueue<string> Answers = new ConcurrentQueue<string>();

        public static void Enqueue(string answer) => Answers.Enqueue(answer);

        public static string Next(string cancel) => Answers.TryDequeue(out var answer) ? answer : cancel;
    }

    /// <summary>Answers the requests that Page.DisplayAlert, DisplayActionSheet and DisplayPromptAsync send.</summary>
    internal static class Dialogs
    {
        private static readonly object Subscriber = new object();

        internal static void Subscribe()
        {
            MessagingCenter.Subscribe<Page, AlertArguments>(Subscriber, Page.AlertSignalName, (page, args) =>
            {
                // A one-button alert asks nothing, so it takes no queued answer.
                var answer = args.Accept == null ? args.Cancel : DialogAnswers.Next(args.Cancel);
                var buttons = args.Accept == null ? args.Cancel : args.Accept + "|" + args.Cancel;
                Console.WriteLine($"[alert] {args.Title}: {args.Message} [{buttons}] -> {answer}");
                MainLoop.Post(() => args.SetResult(args.Accept != null && answer == args.Accept));
            });
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(Subscriber, Page.ActionSheetSignalName, (page, args) =>
            {
                var answer = DialogAnswers.Next(args.Cancel);
                var choices = new[] { args.Destruction }.Concat(args.Buttons ?? Enumerable.Empty<string>()).Append(args.Cancel).Where(b => b != null);
                Console.WriteLine($"[action sheet] {args.Title} [{string.Join("|", choices)}] -> {answer}");
                MainLoop.Post(() => args.SetResult(answer));
            });
            MessagingCenter.Subscribe<Page, PromptArguments>(Subscriber, Page.PromptSignalName, (page, args) =>
            {
                var answer = DialogAnswers.Next(args.Cancel);
                Console.WriteLine($"[prompt] {args.Title}: {args.Message} [{args.Accept}|{args.Cancel}] -> {answer}");
                MainLoop.Post(() => args.SetResult(answer == args.Cancel ? null : answer));
            });
        }
    }

    /// <summary>
    /// The headless screen: marks the app's elements as rendered (so measuring, layout and
    /// dialogs work as on a device), lays the top page out to the screen size, sends
    /// appearing/disappearing as pages come and go, and tracks the innermost page on screen.
    /// </summary>
    public static class HeadlessScreen
    {
        private const double FlyoutWidth = 320;
        private static readonly object Gate = new object();
        private static Application _application;
        private static Page _root;
        private static List<Page> _shown = new List<Page>();
        private static bool _refreshPosted;
        private static readonly ConditionalWeakTable<VisualElement, IVisualElementRenderer> Renderers = new ConditionalWeakTable<VisualElement, IVisualElementRenderer>();

        /// <summary>The screen in device-independent units (1920x1200 px at density 1.5).</summary>
        public static Size Size { get; } = new Size(1280, 800);

        public static Page CurrentPage { get; private set; }

        public static event Action<Page> PageShown;

        /// <summary>Marks the element and everything in it as rendered.</summary>
        public static void Render(Element element)
        {
            if (element is VisualElement visual)
                Show(visual);
            foreach (var child in ((IElementController)element).LogicalChildren.ToArray())
                Render(child);
        }

        // An element on screen is rendered, by the renderer registered for its type
        // ([ExportRenderer]), created once with the activity's context and given the element.
        private static void Show(VisualElement visual)
        {
            ((IVisualElementController)visual).IsPlatformEnabled = true;
            if (Renderers.TryGetValue(visual, out _))
                return;
            var renderer = Registrar.Registered.GetHandlerForObject<IVisualElementRenderer>(visual, Forms.Context);
            if (renderer == null)
                return;
            Renderers.Add(visual, renderer);
            renderer.SetElement(visual);
        }

        public static void ShowOverlay(Page page)
        {
            Render(page);
            page.Layout(new Rectangle(Point.Zero, Size));
            page.SendAppearing();
        }

        public static void HideOverlay(Page page)
        {
            page.SendDisappearing();
        }

        /// <summary>Puts the application's pages on the screen and follows their changes. Call it on the main loop.</summary>
        public static void Attach(Application application)
        {
            if (_application == application)
                return;
            if (_application != null)
            {
                _application.PropertyChanged -= OnApplicationPropertyChanged;
                _application.DescendantAdded -= OnDescendantAdded;
                _application.DescendantRemoved -= OnDescendantRemoved;
                _application.ModalPushing -= OnModalPushing;
                _application.ModalPushed -= OnModalPushed;
                _application.ModalPopped -= OnModalPopped;
            }
            _application = application;
            application.PropertyChanged += OnApplicationPropertyChanged;
            application.DescendantAdded += OnDescendantAdded;
            application.DescendantRemoved += OnDescendantRemoved;
            application.ModalPushing += OnModalPushing;
            application.ModalPushed += OnModalPushed;
            application.ModalPopped += OnModalPopped;
            if (application.MainPage != null)
                Render(application.MainPage);
            Changed();
        }

        private static void OnApplicationPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(Application.MainPage))
                return;
            if (_application.MainPage != null)
                Render(_application.MainPage);
            Changed();
        }

        private static void OnDescendantAdded(object sender, ElementEventArgs e)
        {
            if (e.Element is VisualElement visual)
                Show(visual);
            Changed();
        }

        private static void OnDescendantRemoved(object sender, ElementEventArgs e) => Changed();

        private static void OnModalPushing(object sender, ModalPushingEventArgs e) => Render(e.Modal);

        private static void OnModalPushed(object sender, ModalPushedEventArgs e) => Changed();

        private static void OnModalPopped(object sender, ModalPoppedEventArgs e) => Changed();

        private static void Changed()
        {
            lock (Gate)
            {
                if (_refreshPosted)
                    return;
                _refreshPosted = true;
            }
            MainLoop.Post(Refresh);
        }

        private static void Refresh()
        {
            lock (Gate)
            {
                _refreshPosted = false;
            }
            var application = _application;
            if (application == null)
                return;

            var modals = application.NavigationProxy.ModalStack;
            var root = modals.Count > 0 ? modals[modals.Count - 1] : application.MainPage;
            var shown = new List<Page>();
            Page leaf = null;
            if (root != null)
            {
                Render(root);
                leaf = Collect(root, shown);
                if (root != _root || !shown.SequenceEqual(_shown))
                {
                    root.Layout(new Rectangle(Point.Zero, Size));
                    root.ForceLayout();
                }
            }
            _root = root;

            foreach (var page in Enumerable.Reverse(_shown).Where(p => !shown.Contains(p)).ToList())
                page.SendDisappearing();
            _shown = shown;
            foreach (var page in shown)
                page.SendAppearing();

            if (leaf != CurrentPage)
            {
                CurrentPage = leaf;
                PageShown?.Invoke(leaf);
            }
        }

        // Adds the pages on screen under page to shown and returns the innermost one.
        private static Page Collect(Page page, List<Page> shown)
        {
            shown.Add(page);
            if (page is FlyoutPage flyoutPage)
            {
                var controller = (IFlyoutPageController)flyoutPage;
                var split = controller.ShouldShowSplitMode;
                controller.FlyoutBounds = new Rectangle(0, 0, FlyoutWidth, Size.Height);
                controller.DetailBounds = split
                    ? new Rectangle(FlyoutWidth, 0, Size.Width - FlyoutWidth, Size.Height)
                    : new Rectangle(Point.Zero, Size);
                if (flyoutPage.Flyout != null && (split || flyoutPage.IsPresented))
                    Collect(flyoutPage.Flyout, shown);
                return flyoutPage.Detail == null ? page : Collect(flyoutPage.Detail, shown);
            }
            if (page is IPageContainer<Page> container && container.CurrentPage != null)
                return Collect(container.CurrentPage, shown);
            return page;
        }
    }

    public class FormsAppCompatActivity : AppCompatActivity
    {
        private Application _application;
        private bool _stopped;

        public static int TabLayoutResource { get; set; }

        public static int ToolbarResource { get; set; }

        protected void LoadApplication(Application application)
        {
            if (application == null)
                throw new ArgumentNullException(nameof(application));
            Console.WriteLine($"[forms] load application {application.GetType().FullName}");
            Application.Current = application;
            _application = application;
            HeadlessScreen.Attach(application);
            application.SendStart();
        }

        protected override void OnStart()
        {
            base.OnStart();
            if (_stopped)
            {
                _stopped = false;
                _application?.SendResume();
            }
        }

        protected override void OnStop()
        {
            base.OnStop();
            _stopped = true;
            _application?.SendSleep();
        }

        public override void OnBackPressed()
        {
            if (_application?.MainPage?.SendBackButtonPressed() == true)
                return;
            base.OnBackPressed();
        }
    }

    internal sealed class HeadlessPlatformServices : IPlatformServices
    {
        private static readonly HttpClient Http = new HttpClient();
        private static readonly object AssembliesGate = new object();
        private static bool _assembliesLoaded;

        public bool IsInvokeRequired => !MainLoop.IsMainThread;

        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action) => MainLoop.Post(action);

        public Ticker CreateTicker() => new HeadlessTicker();

        /// <summary>The app's assemblies: all managed assemblies beside the program are loaded, as an APK's are.</summary>
        public Assembly[] GetAssemblies()
        {
            lock (AssembliesGate)
            {
                if (!_assembliesLoaded)
                {
                    _assembliesLoaded = true;
                    var loaded = new HashSet<string>(AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name));
                    foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
                    {
                        var name = Path.GetFileNameWithoutExtension(file);
                        if (loaded.Contains(name) || name.StartsWith("System.") || name.StartsWith("Microsoft."))
                            continue;
                        try
                        {
                            Assembly.Load(AssemblyName.GetAssemblyName(file));
                        }
                        catch (Exception)
                        {
                            // not a managed assembly, or one that cannot load here
                        }
                    }
                }
            }
            return AppDomain.CurrentDomain.GetAssemblies();
        }

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input)
        {
            using (var md5 = MD5.Create())
            {
                var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(input));
                return string.Concat(hash.Select(b => b.ToString("x2")));
            }
        }

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Body: return 16;
                case NamedSize.Caption: return 12;
                case NamedSize.Header: return 96;
                case NamedSize.Title: return 24;
                case NamedSize.Subtitle: return 16;
                default: return 14;
            }
        }

        public Color GetNamedColor(string name) => Color.Default;

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            if (uri.IsFile)
                return File.OpenRead(uri.LocalPath);
            return await Http.GetStreamAsync(uri, cancellationToken);
        }

        public IIsolatedStorageFile GetUserStoreForApplication()
        {
            return new HeadlessIsolatedStorage(global::Android.App.Application.Context.FilesDir.Path);
        }

        public void OpenUriAction(Uri uri)
        {
            Console.WriteLine("[open] " + uri);
        }

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            void Tick()
            {
                if (callback())
                    MainLoop.Post(Tick, interval);
            }

            MainLoop.Post(Tick, interval);
        }

        public void QuitApplication()
        {
            Console.WriteLine("[forms] quit");
            (Forms.Context as Activity)?.Finish();
        }

        /// <summary>A native view asks for 100x40 units, or less when the constraints are smaller.</summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            return new SizeRequest(new Size(Fit(100, widthConstraint), Fit(40, heightConstraint)));
        }

        private static double Fit(double wanted, double constraint)
        {
            return double.IsNaN(constraint) || double.IsPositiveInfinity(constraint) ? wanted : Math.Max(0, Math.Min(wanted, constraint));
        }
    }

    /// <summary>Forms' animation clock: about 60 signals a second on the main loop while enabled.</summary>
    internal sealed class HeadlessTicker : Ticker
    {
        private Timer _timer;
        private int _pending;

        protected override void EnableTimer()
        {
            _timer ??= new Timer(_ =>
            {
                if (Interlocked.Exchange(ref _pending, 1) == 0)
                {
                    MainLoop.Post(() =>
                    {
                        Interlocked.Exchange(ref _pending, 0);
                        SendSignals(-1);
                    });
                }
            }, null, 16, 16);
        }

        protected override void DisableTimer()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }

    internal sealed class HeadlessDeviceInfo : DeviceInfo
    {
        public HeadlessDeviceInfo()
        {
            CurrentOrientation = DeviceOrientation.Landscape;
        }

        public override Size PixelScreenSize => new Size(1920, 1200);

        public override Size ScaledScreenSize => HeadlessScreen.Size;

        public override double ScalingFactor => 1.5;
    }

    /// <summary>Android's system styles for Device.Styles.</summary>
    internal sealed class HeadlessResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources()
        {
            return new ResourceDictionary
            {
                [Device.Styles.TitleStyleKey] = LabelStyle(24),
                [Device.Styles.SubtitleStyleKey] = LabelStyle(16),
                [Device.Styles.BodyStyleKey] = LabelStyle(16),
                [Device.Styles.CaptionStyleKey] = LabelStyle(12),
                [Device.Styles.ListItemTextStyleKey] = LabelStyle(16),
                [Device.Styles.ListItemDetailTextStyleKey] = LabelStyle(14),
            };
        }

        private static Style LabelStyle(double fontSize)
        {
            return new Style(typeof(Label)) { Setters = { new Setter { Property = Label.FontSizeProperty, Value = fontSize } } };
        }
    }

    /// <summary>Forms' isolated storage: a folder of the app's internal storage.</summary>
    internal sealed class HeadlessIsolatedStorage : IIsolatedStorageFile
    {
        private readonly string _root;

        public HeadlessIsolatedStorage(string root)
        {
            _root = root;
        }

        public Task CreateDirectoryAsync(string path)
        {
            Directory.CreateDirectory(Full(path));
            return Task.CompletedTask;
        }

        public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));

        public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));

        public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => OpenFileAsync(path, mode, access, FileShare.Read);

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share)
        {
            return Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
        }

        private string Full(string path) => Path.Combine(_root, path);
    }
}
