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
using Android.App;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Application = Xamarin.Forms.Application;

namespace RalroNex.Tests
{
    /// <summary>
    /// The platform start-up the Android stand-in uses, once per test run: a fresh storage folder
    /// (RALRONEX_STORAGE) and Forms.Init, which installs the headless platform and its main loop.
    /// StartApp then starts the app as Android does (SplashScreenActivity, MainActivity, App) and
    /// waits for App's scheduled connect to the antenna stand-in on this machine.
    /// </summary>
    public static class TestPlatform
    {
        private static readonly object Gate = new object();
        private static bool _started;
        private static bool _appStarted;

        public static string StorageRoot { get; private set; }

        /// <summary>The page App put on screen at start-up (tests later put their own pages up).</summary>
        public static Page StartPage { get; private set; }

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
                    // The antenna stand-in answers on this machine.
                    Preferences.Set("ANTENNA_IP_ADDRESS", "127.0.0.1");
                    // As Android starts the app: the launcher activity, which starts MainActivity,
                    // which registers the platform services and loads App (App registers its own).
                    MainLoop.Invoke(() => ActivityThread.Launch(ActivityThread.FindMainLauncher(new[] { typeof(Droid.MainActivity).Assembly })));
                    var started = Stopwatch.StartNew();
                    // App sets MainPage once it has registered its services.
                    while (!(Application.Current is App app && app.MainPage != null) && started.Elapsed < TimeSpan.FromSeconds(30)) Thread.Sleep(50);
                    if (Application.Current?.MainPage == null) throw new TimeoutException("the app did not start");
                    StartPage = Application.Current.MainPage;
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
