// Stand-in for Android's part in running the app (no Android is on these machines): it launches the
// activity marked MainLauncher = true, honours the activities and services the app starts (through
// the Android stand-in's ActivityThread), runs the main-thread loop until Ctrl+C or --seconds N,
// then removes the task as Android does (OnTaskRemoved on the running services, then OnDestroy).
// It prints each page that comes on screen; the stand-ins print toasts, dialogs and logs.
using System;
using System.Reflection;
using System.Threading;
using Android.App;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace AndroidHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var seconds = 0;
            var at = Array.IndexOf(args, "--seconds");
            if (at >= 0 && at + 1 < args.Length) seconds = int.Parse(args[at + 1]);

            var launcher = ActivityThread.FindMainLauncher(new[] { Assembly.Load("RalroNex.Android") });
            if (launcher == null)
            {
                Console.Error.WriteLine("[host] no activity is marked MainLauncher = true");
                return 1;
            }

            HeadlessScreen.PageShown += page => Console.WriteLine($"[screen] {page.GetType().Name}{(string.IsNullOrEmpty(page.Title) ? "" : " \"" + page.Title + "\"")}");

            // The first request ends the task; the loop then runs on until the app has shut down
            // (its shutdown ends the process) or a grace period has passed.
            var end = new CancellationTokenSource();
            var loopStop = new CancellationTokenSource();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; end.Cancel(); };
            if (seconds > 0) end.CancelAfter(TimeSpan.FromSeconds(seconds));
            end.Token.Register(() => MainLoop.Post(() =>
            {
                Console.WriteLine("[host] removing the task");
                ActivityThread.RemoveTask();
                loopStop.CancelAfter(TimeSpan.FromSeconds(10));
            }));

            Console.WriteLine($"[host] launching {launcher.FullName}");
            MainLoop.Post(() => ActivityThread.Launch(launcher));
            MainLoop.Run(loopStop.Token);
            return 0;
        }
    }
}
