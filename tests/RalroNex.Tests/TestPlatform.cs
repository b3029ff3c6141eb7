using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using RalroNex.Interfaces;
using RalroNex.Services;
using RalroNex.Services.Messages;
using RalroNex.Services.Utils;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace RalroNex.Tests
{
    /// <summary>
    /// The platform start-up the Android stand-in uses, once per test run: a fresh storage folder
    /// (RALRONEX_STORAGE) and Forms.Init, which installs the headless platform and its main loop.
    /// StartApp then registers the services as MainActivity and App.xaml.cs do, and sends the
    /// system start and connect that App schedules, with the antenna stand-in on this machine.
    /// </summary>
    public static class TestPlatform
    {
        private static readonly object Gate = new object();
        private static bool _started;
        private static bool _appStarted;

        public static string StorageRoot { get; private set; }

        /// <summary>Every toast the app shows, in order.</summary>
        public static readonly ConcurrentQueue<string> Toasts = new ConcurrentQueue<string>();

        public static void Start()
        {
            lock (Gate)
            {
                if (_started) return;
                StorageRoot = Path.Combine(Path.GetTempPath(), "ralronex-tests-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(StorageRoot);
                Environment.SetEnvironmentVariable("RALRONEX_STORAGE", StorageRoot);
                Console.SetOut(new ToastWatch(Console.Out));
                Xamarin.Forms.Forms.Init(null, null);
                _started = true;
            }
        }

        public static IActorSystemService StartApp()
        {
            Start();
            lock (Gate)
            {
                if (!_appStarted)
                {
                    Preferences.Set("ANTENNA_IP_ADDRESS", "127.0.0.1");
                    // As MainActivity.OnCreate; the Droid services marked [Dependency] are
                    // registered by Forms.Init.
                    DependencyService.Register<Droid.Auth0Service>();
                    DependencyService.Register<Droid.Toaster>();
                    DependencyService.Register<Droid.FsHandler>();
                    DependencyService.Register<Droid.AppVersion>();

                    DependencyService.Register<ViewModels.LogWindowViewModel>();
                    DependencyService.Register<DataStoreService>();
                    DependencyService.Register<Cu4ComConnector>();
                    DependencyService.Register<AntennaService>();
                    DependencyService.Register<PositionService>();
                    DependencyService.Register<GXPageService>();
                    DependencyService.Register<GridProjectPageService>();
                    DependencyService.Register<ProjectService>();
                    DependencyService.Register<ActorSystemService>();
                    DependencyService.Register<Services.Filesystem.LogService>();
                    DependencyService.Register<ViewModels.MeasurementSettingsViewModel>();
                    DependencyService.Register<LogWindowService>();
                    DependencyService.Register<ViewModels.TrafficDataViewModel>();
                    DependencyService.Register<ViewModels.GxPageViewModel>();
                    DependencyService.Register<ViewModels.GridProjectViewModel>();
                    DependencyService.Register<ViewModels.OperationsViewModel>();
                    DependencyService.Register<ViewModels.TraceViewViewModel>();
                    DependencyService.Register<AnnotationService>();
                    DependencyService.Register<ViewModels.AboutViewModel>();
                    DependencyService.Register<ViewModels.AntennaStatusViewModel>();
                    DependencyService.RegisterSingleton<ViewModels.Interfaces.IStatusbarViewModel>(new ViewModels.StatusbarViewModel());

                    if (Application.Current == null) Application.Current = new Application();
                    // App.xaml's slider colours, which GxPageViewModel reads when it is made.
                    Application.Current.Resources["SliderThumbColorEnabled"] = Color.White;
                    Application.Current.Resources["SliderThumbColorDisabled"] = Color.Gray;
                    DependencyService.Get<ILogFileService>();
                    var actorSystem = DependencyService.Get<IActorSystemService>();
                    DependencyService.Get<IAntennaService>();
                    DependencyService.Get<IProjectService>();
                    DependencyService.Get<ILogWindowService>();
                    // As App does: every service made before the connect, so each hears it.
                    DependencyService.Get<IDataStoreService>();
                    DependencyService.Get<IGXPageService>();
                    DependencyService.Get<IPositionService>();
                    DependencyService.Get<IGridProjectPageService>();
                    DependencyService.Get<ViewModels.Interfaces.IMeasurementSettingsViewModel>();
                    DependencyService.Get<ViewModels.Interfaces.ITrafficDataViewModel>();
                    DependencyService.Get<ViewModels.Interfaces.ILogWindowViewModel>();
                    DependencyService.Get<ViewModels.Interfaces.IGridProjectViewModel>();
                    DependencyService.Get<ViewModels.Interfaces.IOperationsViewModel>();
                    DependencyService.Get<ViewModels.Interfaces.ITraceViewViewModel>();
                    DependencyService.Get<IAnnotationService>();
                    DependencyService.Get<ViewModels.Interfaces.IAboutInfoViewModel>();
                    DependencyService.Get<ViewModels.Interfaces.IAntennaStatusViewModel>();
                    actorSystem.Schedule(actorSystem.Instance, new MsgSystemStarted(actorSystem.Instance), 0);
                    actorSystem.Schedule(actorSystem.Instance, new MsgConnect(actorSystem.Instance), 10);
                    _appStarted = true;
                }
            }
            var antenna = DependencyService.Get<IAntennaService>();
            var watch = Stopwatch.StartNew();
            while (!antenna.IsConnected() && watch.Elapsed < TimeSpan.FromSeconds(60)) Thread.Sleep(50);
            if (!antenna.IsConnected()) throw new TimeoutException("the antenna stand-in did not connect");
            return DependencyService.Get<IActorSystemService>();
        }

        /// <summary>Passes stdout on and keeps the text of each toast the Android stand-in prints.</summary>
        private sealed class ToastWatch : TextWriter
        {
            private readonly TextWriter _out;
            public ToastWatch(TextWriter output) { _out = output; }
            public override System.Text.Encoding Encoding => _out.Encoding;
            public override void Write(char value) => _out.Write(value);
            public override void WriteLine(string value)
            {
                if (value != null && value.StartsWith("[toast] ")) Toasts.Enqueue(value.Substring(8));
                _out.WriteLine(value);
            }
        }
    }
}
