using SkiaSharp;
using System;

namespace RalroNex.Services.Messages
{
    /// <summary>
    /// Message is sent when a screenshot has been taken.
    /// </summary>
    public class MsgScreenshot
    {
        /// <summary>
        /// Message id.
        /// </summary>
        public const string MSG_SCREENSHOT_MESSAGE = "MsgScreenshot";

        /// <summary>
        /// Gets or sets skImage.
        /// </summary>
        public SKImage skImage { get; set; }

        /// <summary>
        /// Gets or sets Visibility.
        /// </summary>
        public Boolean Visibility { get; set; }

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="image"></param>
        /// <param name="visibility"></param>
        public MsgScreenshot(SKImage image, Boolean visibility)
        {
            // The image is referenced, not copied. Its lifetime and disposal stay with whoever
            // created it.
            skImage = image;
            // This class is not a Message, so it is identified only by its string constant.
            Visibility = visibility;
        }
    }
}
