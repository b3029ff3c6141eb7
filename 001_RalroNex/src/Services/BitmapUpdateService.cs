using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using RalroNex.Interfaces;
using RalroNex.Models;
using RalroNex.Models.UserInteraction;
using RalroNex.Services.Filters;
using RalroNex.ViewModels.Interfaces;
using SkiaSharp;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace RalroNex.Services
{
    /// <summary>
    /// The radargram of the 2D page: one bitmap column per trace of the trace store (column
    /// = trace number - 1) and one row per sample, grey levels from the filtered traces, and the
    /// view onto it (pan offsets in traces and samples, zoom factors). Canvas X/Y and
    /// trace/sample positions convert through the same view, so markers, tools and axes follow
    /// every pan and zoom.
    /// </summary>
    public class BitmapUpdateService
    {
        /// <summary>
        /// Canvas pixels per trace at horizontal zoom 1. At vertical zoom 1 the profile's samples
        /// fill the canvas height.
        /// </summary>
        public const float TraceWidth = 2f;

        private const float MinZoomX = 0.05f;
        private const float MaxZoomX = 50f;
        private const float MinZoomY = 1f;
        private const float MaxZoomY = 50f;

        private readonly object _gate = new object();
        private IDataStoreService _traceStore;
        private FilterHandler _filterHandler;
        private SKBitmap _bitmap;
        private bool _agcEnabled = true;
        private bool _backgroundRemovalEnabled;
        private float _linearGain = 1f;
        private float _canvasWidth;
        private float _canvasHeight;
        private float _zoomX = 1f;
        private float _zoomY = 1f;
        private float _offsetX;
        private float _offsetY;

        public int ProfileWidth { get; private set; }

        public int ProfileHeight { get; private set; }

        public int ZeroLevel { get; set; }

        /// <summary>
        /// Grey-level multiplier around mid grey, applied when the bitmap is drawn (1 leaves the
        /// levels as the filters gave them).
        /// </summary>
        public float Contrast { get; set; } = 1f;

        public float LinearGain
        {
            get => _linearGain;
            set
            {
                lock (_gate)
                {
                    _linearGain = value;
                    if (_filterHandler != null)
                        _filterHandler.LinearGain = value;
                }
            }
        }

        public bool AgcEnabled
        {
            get => _agcEnabled;
            set
            {
                lock (_gate)
                {
                    _agcEnabled = value;
                    if (_filterHandler != null)
                        _filterHandler.AgcEnabled = value;
                }
            }
        }

        public bool BackgroundRemovalEnabled
        {
            get => _backgroundRemovalEnabled;
            set
            {
                lock (_gate)
                {
                    _backgroundRemovalEnabled = value;
                    if (_filterHandler != null)
                        _filterHandler.BackgroundRemovalEnabled = value;
                }
            }
        }

        public float ZoomX => _zoomX;

        public float ZoomY => _zoomY;

        private IDataStoreService TraceStore => _traceStore ??= DependencyService.Get<IDataStoreService>();

        /// <summary>
        /// The traces come from traceStore, by default the app's registered trace store.
        /// </summary>
        public BitmapUpdateService(IDataStoreService traceStore = null)
        {
            _traceStore = traceStore;
        }

        private float PixelsPerTrace => TraceWidth * _zoomX;

        private float PixelsPerSample => (_canvasHeight > 0 && ProfileHeight > 0 ? _canvasHeight / ProfileHeight : 1f) * _zoomY;

        #region Profile and bitmap

        /// <summary>
        /// Starts a new radargram of traceCount traces of sampleCount samples (the traces come
        /// from the trace store on the next UpdateBitmap) with new filters, takes the zero level
        /// from the display settings and resets the pan as asked.
        /// </summary>
        public void ResetBitmap(int traceCount, int sampleCount, bool resetHorizontalPan, bool resetVerticalPan = true)
        {
            lock (_gate)
            {
                ProfileWidth = Math.Max(0, traceCount);
                ProfileHeight = Math.Max(0, sampleCount);
                _filterHandler = sampleCount > 0 ? NewFilterHandler(sampleCount) : null;
                _bitmap?.Dispose();
                _bitmap = null;
            }
            int? zeroLevel = UpdateZeroLevel();
            if (zeroLevel >= 0)
                ZeroLevel = zeroLevel.Value;
            ResetPan(resetHorizontalPan, resetVerticalPan);
        }

        /// <summary>
        /// A new trace is in the store: its samples join the running averages the filters keep.
        /// </summary>
        public void OnTraceRecevied()
        {
            Trace trace = TraceStore.GetSyncedItem(TraceStore.HighestCurrentTraceNumber);
            if (trace == null)
                return;
            lock (_gate)
            {
                if (_filterHandler == null || ProfileHeight != trace.Samples.Length)
                {
                    ProfileHeight = trace.Samples.Length;
                    _filterHandler = NewFilterHandler(ProfileHeight);
                }
                _filterHandler.FilterNewTrace(trace);
            }
        }

        /// <summary>
        /// Filters the stored traces whose filter version is behind and writes their columns.
        /// </summary>
        public void UpdateBitmap()
        {
            List<Trace> traces = TraceStore.GetSyncedItems();
            lock (_gate)
            {
                if (traces.Count == 0)
                {
                    ProfileWidth = 0;
                    return;
                }
                int samples = traces[0].Samples.Length;
                if (_filterHandler == null || ProfileHeight != samples)
                {
                    ProfileHeight = samples;
                    _filterHandler = NewFilterHandler(samples);
                    _bitmap?.Dispose();
                    _bitmap = null;
                }
                int width = (int)traces[traces.Count - 1].TraceNumber;
                ProfileWidth = width;
                bool newBitmap = EnsureBitmapCapacity(width, samples);
                _filterHandler.ZeroLevelOffset = ZeroLevel;
                List<Trace> filtered = _filterHandler.FilterTraces(traces);
                if (newBitmap)
                    filtered = traces;
                if (filtered == null)
                    return;
                foreach (Trace trace in filtered)
                    WriteColumn(trace);
                _bitmap.NotifyPixelsChanged();
            }
        }

        /// <summary>
        /// The zero level from the display settings, or null when they hold none.
        /// </summary>
        public int? UpdateZeroLevel()
        {
            var settings = DependencyService.Get<IMeasurementSettingsViewModel>();
            if (settings != null && int.TryParse(settings.ZeroLevel, out int zeroLevel))
                return zeroLevel;
            return null;
        }

        private FilterHandler NewFilterHandler(int sampleCount)
        {
            var handler = new FilterHandler(sampleCount, _backgroundRemovalEnabled, _agcEnabled);
            handler.LinearGain = _linearGain;
            return handler;
        }

        /// <summary>
        /// Grows the bitmap (doubling its width) so the columns fit; true when a new bitmap was
        /// made and every column must be written again.
        /// </summary>
        private bool EnsureBitmapCapacity(int width, int height)
        {
            if (_bitmap != null && _bitmap.Width >= width && _bitmap.Height == height)
                return false;
            int capacity = Math.Max(256, _bitmap?.Width ?? 0);
            while (capacity < width)
                capacity *= 2;
            var bitmap = new SKBitmap(new SKImageInfo(capacity, height, SKColorType.Gray8, SKAlphaType.Opaque));
            bitmap.Erase(new SKColor(127, 127, 127));
            _bitmap?.Dispose();
            _bitmap = bitmap;
            return true;
        }

        private void WriteColumn(Trace trace)
        {
            int column = (int)trace.TraceNumber - 1;
            if (column < 0 || column >= _bitmap.Width)
                return;
            byte[] levels = trace.FilteredMonochromeSamples;
            int rows = Math.Min(levels.Length, _bitmap.Height);
            IntPtr pixels = _bitmap.GetPixels();
            int rowBytes = _bitmap.RowBytes;
            for (int row = 0; row < rows; row++)
                Marshal.WriteByte(pixels, row * rowBytes + column, levels[row]);
        }

        /// <summary>
        /// Draws the visible part of the radargram over a black canvas.
        /// </summary>
        public void DrawBitmap(SKCanvas canvas)
        {
            lock (_gate)
            {
                _canvasWidth = canvas.LocalClipBounds.Width;
                _canvasHeight = canvas.LocalClipBounds.Height;
                canvas.Clear(SKColors.Black);
                if (_bitmap == null || ProfileWidth == 0 || ProfileHeight == 0)
                    return;
                var source = SKRect.Create(0, 0, Math.Min(ProfileWidth, _bitmap.Width), ProfileHeight);
                SKPoint topLeft = ConvertToCanvasSurfaceXY(0, 0);
                var destination = SKRect.Create(topLeft.X, topLeft.Y, source.Width * PixelsPerTrace, ProfileHeight * PixelsPerSample);
                using (var paint = new SKPaint { ColorFilter = ContrastFilter(Contrast) })
                {
                    canvas.DrawBitmap(_bitmap, source, destination, paint);
                }
            }
        }

        /// <summary>
        /// level' = 0.5 + contrast * (level - 0.5) on each colour channel (levels 0..1).
        /// </summary>
        private static SKColorFilter ContrastFilter(float contrast)
        {
            float t = 0.5f - 0.5f * contrast;
            return SKColorFilter.CreateColorMatrix(new[]
            {
                contrast, 0, 0, 0, t,
                0, contrast, 0, 0, t,
                0, 0, contrast, 0, t,
                0, 0, 0, 1, 0
            });
        }

        #endregion

        #region View: canvas, conversions, pan and zoom

        public void SetCanvasSize(float width, float height)
        {
            _canvasWidth = width;
            _canvasHeight = height;
            ClampPan();
        }

        /// <summary>
        /// The canvas point of a trace/sample position (trace in columns from the first trace).
        /// </summary>
        public SKPoint ConvertToCanvasSurfaceXY(float trace, float sample)
        {
            return new SKPoint((trace - _offsetX) * PixelsPerTrace, (sample - _offsetY) * PixelsPerSample);
        }

        /// <summary>
        /// The trace/sample position (X trace, Y sample) under a canvas point.
        /// </summary>
        public SKPoint ConvertToSampleNTraceNo(double x, double y)
        {
            return new SKPoint((float)(x / PixelsPerTrace + _offsetX), (float)(y / PixelsPerSample + _offsetY));
        }

        public void Pan(MoveAction moveAction)
        {
            _offsetX -= (float)((moveAction.StopXPosOfUserAction - moveAction.StartXPosOfUserAction) / PixelsPerTrace);
            _offsetY -= (float)((moveAction.StopYPosOfUserAction - moveAction.StartYPosOfUserAction) / PixelsPerSample);
            ClampPan();
        }

        /// <summary>
        /// Scales by the pinch step's factors and keeps the trace/sample under the pinch centre
        /// where it is.
        /// </summary>
        public void Zoom(PinchAction pinchAction)
        {
            SKPoint centre = ConvertToSampleNTraceNo(pinchAction.StartXPosOfUserAction, pinchAction.StartYPosOfUserAction);
            if (pinchAction.XScale > 0 && !double.IsInfinity(pinchAction.XScale))
                _zoomX = Math.Clamp(_zoomX * (float)pinchAction.XScale, MinZoomX, MaxZoomX);
            if (pinchAction.YScale > 0 && !double.IsInfinity(pinchAction.YScale))
                _zoomY = Math.Clamp(_zoomY * (float)pinchAction.YScale, MinZoomY, MaxZoomY);
            _offsetX = centre.X - (float)(pinchAction.StartXPosOfUserAction / PixelsPerTrace);
            _offsetY = centre.Y - (float)(pinchAction.StartYPosOfUserAction / PixelsPerSample);
            ClampPan();
        }

        public void ResetPan(bool horizontal = true, bool vertical = true)
        {
            if (horizontal)
                _offsetX = 0;
            if (vertical)
                _offsetY = 0;
        }

        /// <summary>
        /// Shows the newest traces at the right edge (the start when the profile fits the canvas).
        /// </summary>
        public void PanToRightEdge()
        {
            _offsetX = MaxOffsetX();
        }

        /// <summary>
        /// Back to zoom 1 at the start of the profile.
        /// </summary>
        public void OnAxisCompleteReset()
        {
            _zoomX = 1f;
            _zoomY = 1f;
            ResetPan();
        }

        public void SaveZoomSettings()
        {
            Preferences.Set(Constants.PREF_ZOOMSCALEX, _zoomX);
            Preferences.Set(Constants.PREF_ZOOMSCALEY, _zoomY);
        }

        public void SetZoomFromPreferences()
        {
            _zoomX = Math.Clamp(Preferences.Get(Constants.PREF_ZOOMSCALEX, 1f), MinZoomX, MaxZoomX);
            _zoomY = Math.Clamp(Preferences.Get(Constants.PREF_ZOOMSCALEY, 1f), MinZoomY, MaxZoomY);
            ClampPan();
        }

        private float MaxOffsetX() => _canvasWidth > 0 ? Math.Max(0, ProfileWidth - _canvasWidth / PixelsPerTrace) : 0;

        private float MaxOffsetY() => _canvasHeight > 0 ? Math.Max(0, ProfileHeight - _canvasHeight / PixelsPerSample) : 0;

        private void ClampPan()
        {
            _offsetX = Math.Clamp(_offsetX, 0, MaxOffsetX());
            _offsetY = Math.Clamp(_offsetY, 0, MaxOffsetY());
        }

        #endregion
    }
}
