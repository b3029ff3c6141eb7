/*
 * Reports the absolute path of the device's primary external storage root for the shared
 * file-system interface. It also holds two request codes and a list of storage, camera, audio and
 * location permissions for permission requests.
 */
using Android;
using Android.App;
using Android.Content.PM;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using RalroNex.Interfaces;
using File = System.IO.File;
using Path = System.IO.Path;
using Permissions = Xamarin.Essentials.Permissions;
using Xamarin.Essentials;

namespace RalroNex.Droid
{
    public class FsHandler: IFsHandler
    {
        public static readonly int RC_WRITE_EXTERNAL_STORAGE_PERMISSION = 1000;
        public static readonly int REQUEST_LOCATION_PERMISSION = 1100;

        public static readonly string[] PERMISSIONS_TO_REQUEST =
        {
            Manifest.Permission.WriteExternalStorage,
            Manifest.Permission.ReadExternalStorage,
            Manifest.Permission.Camera,
            Manifest.Permission.RecordAudio,
            Manifest.Permission.AccessCoarseLocation,
            Manifest.Permission.AccessFineLocation
        };

        public string GetPublicExternalFolder()
        {
            // Returns the raw path string; there is no check that storage is mounted or writable.
            return Android.OS.Environment.ExternalStorageDirectory.AbsolutePath;
        }
    }
}
