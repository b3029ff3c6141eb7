// Stand-in for the Plugin.Media.Abstractions types (Xam.Plugin.Media package not served here): the
// camera interface, its options and the file it hands back.
using System.Threading.Tasks;

namespace Plugin.Media.Abstractions
{
    public interface IMedia
    {
        bool IsCameraAvailable { get; }

        Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options);
    }

    public enum PhotoSize
    {
        Medium
    }

    public enum CameraDevice
    {
        Rear
    }

    public class StoreCameraMediaOptions
    {
        public string Name { get; set; }

        public PhotoSize PhotoSize { get; set; }

        public bool RotateImage { get; set; }

        public bool SaveToAlbum { get; set; }

        public bool AllowCropping { get; set; }

        public CameraDevice DefaultCamera { get; set; }
    }

    public class MediaFile
    {
        public MediaFile(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }
}
