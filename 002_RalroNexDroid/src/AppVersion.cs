using Android.App;
using RalroNex.Interfaces;

namespace RalroNex.Droid
{
    /// <summary>
    /// The installed package's version name (AndroidManifest versionName).
    /// </summary>
    public class AppVersion : IAppVersion
    {
        public string GetVersion()
        {
            var context = Application.Context;
            return context.PackageManager.GetPackageInfo(context.PackageName, 0).VersionName;
        }
    }
}
