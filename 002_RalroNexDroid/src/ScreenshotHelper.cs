using System;
using Android.App;
using Android.Graphics;
using Android.Views;

namespace RalroNex.Droid
{
    /// <summary>
    /// Draws a view into a bitmap of the view's size. Error is set when there is nothing to draw
    /// (no view, no size) or drawing fails; the callback then gets null. The bitmap lives until
    /// the helper is disposed.
    /// </summary>
    public class ScreenshotHelper : IDisposable
    {
        private readonly View _view;
        private readonly Activity _activity;
        private Bitmap _bitmap;

        public ScreenshotHelper(View view, Activity activity)
        {
            _view = view;
            _activity = activity;
        }

        public bool Error { get; private set; }

        public void Capture(Action<Bitmap> onCaptured)
        {
            try
            {
                if (_view == null || _activity == null || _view.Width <= 0 || _view.Height <= 0)
                {
                    Error = true;
                }
                else
                {
                    _bitmap = Bitmap.CreateBitmap(_view.Width, _view.Height, Bitmap.Config.Argb8888);
                    _view.Draw(new Canvas(_bitmap));
                }
            }
            catch (Exception)
            {
                Error = true;
            }
            onCaptured(Error ? null : _bitmap);
        }

        public void Dispose()
        {
            _bitmap?.Recycle();
            _bitmap = null;
        }
    }
}
