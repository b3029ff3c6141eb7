using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RalroNex.Droid;
using RalroNex.Interfaces;
using RalroNex.Models;
using RalroNex.Services.Utils;
using Xamarin.Forms;
using Xunit;

namespace RalroNex.Tests
{
    public class DroidPlatformTests
    {
        /// <summary>The registrations MainActivity.OnCreate makes before Forms and the App load.</summary>
        private static void RegisterAsMainActivity() => TestPlatform.StartApp();

        private static string CaptureStdout(Action action)
        {
            var original = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(original);
            }
            return writer.ToString();
        }

        [Fact]
        public async Task PlatformServicesWorkAsMainActivityRegistersThem()
        {
            RegisterAsMainActivity();

            Assert.Equal(Path.GetFullPath(TestPlatform.StorageRoot), DependencyService.Get<IFsHandler>().GetPublicExternalFolder());
            Assert.Contains("[toast] Project saved", CaptureStdout(() => DependencyService.Get<IToaster>().ShortAlert("Project saved")));
            Assert.False(string.IsNullOrEmpty(DependencyService.Get<IAppVersion>().GetVersion()));
            Assert.Equal("", await DependencyService.Get<IAuth0>().CreateAuth0());
            Assert.NotNull(DependencyService.Get<IKeyboardHelper>());

            // Emulated GNSS: GGA sentences that the app's own decoder reads as a fix, timestamped in order.
            var bluetooth = DependencyService.Get<IBluetoothService>();
            Assert.True(bluetooth.Connect("Emulated RTK GNSS"));
            Thread.Sleep(700);
            var sentences = bluetooth.GetNmeaStrings();
            Assert.True(sentences.Count >= 3);
            Assert.Equal(sentences.Select(s => s.TimeStamp).OrderBy(t => t), sentences.Select(s => s.TimeStamp));
            PositionData position = null;
            var error = "";
            Assert.All(sentences, s => Assert.True(Helpers.DecodeGGA(s.GgaMessage, ref position, ref error, false), error));
            Assert.Equal((int)Models.Enums.NmeaFixLevelType.RTKFix, position.Fix);
            Assert.InRange(position.Latitude, 54.9, 55.1);
            Assert.Empty(bluetooth.GetNmeaStrings().Intersect(sentences));
            Assert.True(bluetooth.Disconnect());

            // Hyperbola detection over the stand-in interpreter: no detection, no throw.
            var detection = DependencyService.Get<IHyperbolaDetectionService>();
            detection.InitModel();
            var traces = Enumerable.Range(0, 40).Select(n => new Trace((uint)n, Enumerable.Range(0, 300).Select(s => (s % 50) - 25).ToArray(), 300)).ToList();
            detection.Detect(traces, 0, 0, "p_r_0001", 40, 300);
            Assert.Empty(detection.GetDetectionsByProfileId("p_r_0001"));
        }

        [Fact]
        public async Task ScreenshotIsAJpegOfTheScreen()
        {
            RegisterAsMainActivity();
            Xamarin.Essentials.Platform.Init(new Android.App.Activity(), null);

            var jpeg = await DependencyService.Get<IMediaService>().CaptureScreenshotAsync();

            using (var bitmap = Android.Graphics.BitmapFactory.DecodeByteArray(jpeg, 0, jpeg.Length))
            {
                Assert.Equal((1920, 1200), (bitmap.Width, bitmap.Height));
            }
        }

        [Theory]
        [InlineData(false, 0)]
        [InlineData(true, 2)]
        public void PairedDevicesListTheEmulatedReceiversOnlyInDevelopersMode(bool developersMode, int expected)
        {
            var saved = Globals.DevelopersMode;
            Globals.DevelopersMode = developersMode;
            try
            {
                var devices = new List<string>();
                Assert.True(new BluetoothService().GetPairedDevices(ref devices));
                Assert.Equal(expected, devices.Count);
            }
            finally
            {
                Globals.DevelopersMode = saved;
            }
        }
    }
}
