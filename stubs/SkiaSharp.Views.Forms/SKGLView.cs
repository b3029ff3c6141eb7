// Stand-in for SkiaSharp.Views.Forms.SKGLView (package not served here): there is no GL context on
// these machines, so the surface handed to PaintSurface is a SkiaSharp raster surface of the view's
// size. InvalidateSurface paints once; with HasRenderLoop the view repaints every frame while it is
// in a visual tree and the platform timer runs.
using System;
using Xamarin.Forms;

namespace SkiaSharp.Views.Forms
{
    public class SKGLView : View
    {
        public static readonly BindableProperty HasRenderLoopProperty =
            BindableProperty.Create(nameof(HasRenderLoop), typeof(bool), typeof(SKGLView), false,
                propertyChanged: (b, o, n) => ((SKGLView)b).StartRenderLoop());

        public static readonly BindableProperty EnableTouchEventsProperty =
            BindableProperty.Create(nameof(EnableTouchEvents), typeof(bool), typeof(SKGLView), false);

        static readonly TimeSpan FrameInterval = TimeSpan.FromMilliseconds(1000.0 / 60.0);

        readonly object _paintLock = new object();
        SKSurface _surface;
        int _surfaceWidth;
        int _surfaceHeight;
        bool _renderLoopRunning;

        public event EventHandler<SKPaintGLSurfaceEventArgs> PaintSurface;
        public event EventHandler<SKTouchEventArgs> Touch;

        public bool HasRenderLoop
        {
            get { return (bool)GetValue(HasRenderLoopProperty); }
            set { SetValue(HasRenderLoopProperty, value); }
        }

        public bool EnableTouchEvents
        {
            get { return (bool)GetValue(EnableTouchEventsProperty); }
            set { SetValue(EnableTouchEventsProperty, value); }
        }

        /// <summary>The image of the last paint, for tests; null until the view has painted.</summary>
        public SKImage LastSnapshot { get; private set; }

        /// <summary>Paints the view now: raises PaintSurface on a raster surface of the view's size.
        /// A view without a size yet is not painted.</summary>
        public void InvalidateSurface()
        {
            int width = (int)Math.Round(Width);
            int height = (int)Math.Round(Height);
            if (width <= 0 || height <= 0)
                return;

            lock (_paintLock)
            {
                if (_surface == null || _surfaceWidth != width || _surfaceHeight != height)
                {
                    _surface?.Dispose();
                    _surface = SKSurface.Create(new SKImageInfo(width, height, SKImageInfo.PlatformColorType, SKAlphaType.Premul));
                    _surfaceWidth = width;
                    _surfaceHeight = height;
                }

                int saveCount = _surface.Canvas.Save();
                try
                {
                    PaintSurface?.Invoke(this, new SKPaintGLSurfaceEventArgs(_surface));
                }
                finally
                {
                    _surface.Canvas.RestoreToCount(saveCount);
                    _surface.Canvas.Flush();
                    var old = LastSnapshot;
                    LastSnapshot = _surface.Snapshot();
                    old?.Dispose();
                }
            }
        }

        /// <summary>Delivers a touch as the platform would; ignored unless EnableTouchEvents is set.</summary>
        public void SendTouch(SKTouchEventArgs e)
        {
            if (EnableTouchEvents)
                Touch?.Invoke(this, e);
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();
            StartRenderLoop();
        }

        void StartRenderLoop()
        {
            if (_renderLoopRunning || !HasRenderLoop || Parent == null)
                return;
            try
            {
                Device.StartTimer(FrameInterval, RenderFrame);
                _renderLoopRunning = true;
            }
            catch (InvalidOperationException)
            {
                // Forms has no platform (Forms.Init not called), so there are no frames.
            }
        }

        bool RenderFrame()
        {
            if (!HasRenderLoop || Parent == null)
            {
                _renderLoopRunning = false;
                return false;
            }
            if (IsVisible)
                InvalidateSurface();
            return true;
        }
    }
}
