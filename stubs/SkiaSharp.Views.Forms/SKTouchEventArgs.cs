// Stand-in for SkiaSharp.Views.Forms.SKTouchEventArgs and SKTouchAction (package not served here).
using System;

namespace SkiaSharp.Views.Forms
{
    /// <summary>
    /// Unlike SkiaSharp, there is no Cancelled or WheelChanged action here.
    /// </summary>
    public enum SKTouchAction
    {
        Entered,
        Pressed,
        Moved,
        Released,
        Exited
    }

    public class SKTouchEventArgs : EventArgs
    {
        public SKTouchEventArgs(long id, SKTouchAction type, SKPoint location)
        {
            Id = id;
            ActionType = type;
            Location = location;
        }

        public long Id { get; }

        public SKTouchAction ActionType { get; }

        public SKPoint Location { get; }

        public bool Handled { get; set; }
    }
}
