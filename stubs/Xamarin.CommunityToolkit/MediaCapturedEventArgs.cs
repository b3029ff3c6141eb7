// Stand-in for Xamarin.CommunityToolkit.UI.Views.MediaCapturedEventArgs (toolkit package not served
// here): the photo a camera view captured, as bytes and as an image source.
using System;
using System.IO;
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.UI.Views
{
    public class MediaCapturedEventArgs : EventArgs
    {
        public MediaCapturedEventArgs(byte[] imageData)
        {
            ImageData = imageData;
            Image = imageData == null ? null : ImageSource.FromStream(() => new MemoryStream(imageData));
        }

        public byte[] ImageData { get; }

        public ImageSource Image { get; }
    }
}
