/*
 * Decodes image bytes into an Android bitmap, scales it to a target size and re-encodes it as JPEG
 * at quality 75.
 */
using System;
using System.IO;
using Android.Graphics;

namespace RalroNex.Utils
{
    public static class ImageResizer
    {
        static ImageResizer()
        {
           
        }

        public static byte[] ResizeImage(byte[] imageData, float width, float height, bool keepAspectRatio)
        {
            return ResizeImageAndroid(imageData, width, height, keepAspectRatio);
        }

        public static byte[] ResizeImageAndroid(byte[] imageData, float width, float height, bool keepAspectRatio)
        {
            // Load the bitmap
            Bitmap originalImage = BitmapFactory.DecodeByteArray(imageData, 0, imageData.Length);

            Bitmap resizedImage;
            // Both sides are divided by the larger shrink ratio, so the result fits inside width ×
            // height. For example, 4000×3000 into 800×800 gives factors 5 and 3.75, so the output
            // is 800×600.
            if (keepAspectRatio)
            {
                var widthFactor = originalImage.Width / width;
                var heightFactor = originalImage.Height / height;
                var factor = Math.Max(widthFactor, heightFactor);
                width = originalImage.Width / factor;
                height = originalImage.Height / factor;
            }
            // Sizes are truncated to whole pixels. Without keepAspectRatio, the image is stretched
            // to exactly the requested box.
            resizedImage = Bitmap.CreateScaledBitmap(originalImage, (int)width, (int)height, false);

            using (MemoryStream ms = new MemoryStream())
            {
                resizedImage.Compress(Bitmap.CompressFormat.Jpeg, 75, ms);
                return ms.ToArray();
            }
        }
    }
}
