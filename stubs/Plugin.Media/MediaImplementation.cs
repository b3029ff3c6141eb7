// Stand-in for the camera behind Plugin.Media (Xam.Plugin.Media package not served here): the
// camera is a device, so a photo is a blank image of the asked size, written as a real image file.
using System;
using System.IO;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;
using SkiaSharp;

namespace Plugin.Media
{
    class MediaImplementation : IMedia
    {
        // Full resolution of the stand-in camera.
        const int SensorWidth = 3264;
        const int SensorHeight = 2448;

        public bool IsCameraAvailable => true;

        public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options)
        {
            return Task.Run(() =>
            {
                // Medium is half the full resolution.
                int width = SensorWidth / 2;
                int height = SensorHeight / 2;

                string path = NewPhotoPath(options?.Name);
                using (var bitmap = new SKBitmap(width, height))
                {
                    bitmap.Erase(SKColors.White);
                    var format = Path.GetExtension(path).Equals(".png", StringComparison.OrdinalIgnoreCase)
                        ? SKEncodedImageFormat.Png
                        : SKEncodedImageFormat.Jpeg;
                    using (var data = bitmap.Encode(format, 90))
                    using (var file = File.Create(path))
                    {
                        data.SaveTo(file);
                    }
                }
                return new MediaFile(path);
            });
        }

        // A new file in the camera's folder; an existing name gets a number added.
        static string NewPhotoPath(string name)
        {
            string folder = Path.Combine(Path.GetTempPath(), "Plugin.Media", "Pictures");
            Directory.CreateDirectory(folder);
            if (string.IsNullOrEmpty(name))
                name = "IMG_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".jpg";

            string baseName = Path.GetFileNameWithoutExtension(name);
            string extension = Path.GetExtension(name);
            string path = Path.Combine(folder, name);
            for (int i = 1; File.Exists(path); i++)
                path = Path.Combine(folder, baseName + "_" + i + extension);
            return path;
        }
    }
}
