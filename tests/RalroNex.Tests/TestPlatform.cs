using System;
using System.IO;

namespace RalroNex.Tests
{
    /// <summary>
    /// The platform start-up the Android stand-in uses, once per test run: a fresh storage folder
    /// (RALRONEX_STORAGE) and Forms.Init, which installs the headless platform and its main loop.
    /// </summary>
    public static class TestPlatform
    {
        private static readonly object Gate = new object();
        private static bool _started;

        public static string StorageRoot { get; private set; }

        public static void Start()
        {
            lock (Gate)
            {
                if (_started) return;
                StorageRoot = Path.Combine(Path.GetTempPath(), "ralronex-tests-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(StorageRoot);
                Environment.SetEnvironmentVariable("RALRONEX_STORAGE", StorageRoot);
                Xamarin.Forms.Forms.Init(null, null);
                _started = true;
            }
        }
    }
}
