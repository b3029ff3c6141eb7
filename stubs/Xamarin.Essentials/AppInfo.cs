// Stand-in for the Xamarin.Essentials package (its netstandard build only throws off a device):
// AppInfo, with the version of the entry assembly.
using System;
using System.Reflection;

namespace Xamarin.Essentials
{
    public static class AppInfo
    {
        static Version Version => Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0, 0);

        public static string VersionString => Version.ToString(3);

        public static string BuildString => Math.Max(Version.Revision, 0).ToString();

        // There are no app settings to open here; the request is printed.
        public static void ShowSettingsUI()
        {
            Console.WriteLine("[settings] app settings page requested");
        }
    }
}
