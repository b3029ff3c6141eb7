/*
 * Draws an integer sample trace vertically on a SkiaSharp GL canvas. Every view model shares one
 * static inner instance that holds the trace, zero level and horizontal scale; the setters write
 * into it, and the paint command redraws from it. On each paint the canvas is cleared, the clip
 * size is passed to the shared instance only when it has changed, and then the trace is drawn.
 * PropertyChanged subscriptions are forwarded to the shared instance.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using RalroNex.ViewModels.Utils;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;
using RalroNex.ViewModels.Interfaces;

namespace RalroNex.ViewModels
{
    public class TraceViewViewModel : ITraceViewViewModel, INotifyPropertyChanged
    {
        /// <summary>
        /// Guards the lazy creation of the shared instance when view models are constructed on
        /// several threads.
        /// </summary>
        private static readonly object _instanceLock = new object();
        /// <summary>
        /// Shared by all view models, so data set through one of them appears in all of them.
        /// </summary>
        private static TraceViewViewModelInstance _instance;

        /// <summary>
        /// Holds the drawing state: the sample index runs down the y axis, and the sample value
        /// runs across the x axis.
        /// </summary>
        public class TraceViewViewModelInstance :  INotifyPropertyChanged
        {
            private float _width;
            private float _xScaleFactor;
            private int[] _trace;
            private int _zeroLevel;
            /// <summary>
            /// Each sample index moves the trace 4 pixels down.
            /// </summary>
            private readonly float _scalefactorYaxis = 4f;

            public TraceViewViewModelInstance()
            {

            }

            public int[] Trace { get => _trace; set => _trace = value; }

            public int ZeroLevel { get => _zeroLevel; set => _zeroLevel = value; }

            private float CalculateX(int sampleValue)
            {
                // Maps the whole int range onto the canvas width. With a width of 400, the scale
                // is 200, so a value of 0 maps to 200, Int32.MaxValue to 400 and Int32.MinValue to
                // about 0. Before SetCanvasSize is called, every x is 0.
                return sampleValue / (float)Int32.MaxValue * _xScaleFactor + _xScaleFactor;
            }

            private float CalculateY(int sampleIndex)
            {
                // For example, index 10 gives y = 40.
                return sampleIndex * _scalefactorYaxis;
            }

            public void SetCanvasSize(float width, float height)
            {
                _width = width;
                // Half the width, so a value of zero sits at the horizontal centre.
                _xScaleFactor = _width / 2;
            }

            public void DrawTrace(SKCanvas canvas)
            {
                // With no samples nothing is drawn, which also keeps Trace[0] from being read on
                // an empty array.
                if (_trace is null || _trace.Length == 0)
                    return;
                using (SKPaint tracePaint = new SKPaint())
                {
                    tracePaint.Color = SKColors.Red;
                    tracePaint.StrokeWidth = 3;

                    var oldPoint = new SKPoint(CalculateX(Trace[0]), CalculateY(0));
                    for (int i=1;i< Trace.Length;i++)
                    {
                        // Set again on each pass because the zero-line branch leaves the paint
                        // black.
                        tracePaint.Color = SKColors.Red;
                        var newPoint = new SKPoint(CalculateX(Trace[i]), CalculateY(i));
                        canvas.DrawLine(oldPoint, newPoint, tracePaint);
                        oldPoint = newPoint;
                        //drawing of zeroline
                        if (i == ZeroLevel - 1)
                        {
                            tracePaint.Color = SKColors.Black;
                            // Int32.MinValue and Int32.MaxValue stretch the line across the full
                            // width at this sample's row.
                            var startPoint = new SKPoint(CalculateX(Int32.MinValue), CalculateY(i));
                            var endPoint = new SKPoint(CalculateX(Int32.MaxValue), CalculateY(i));
                            canvas.DrawLine(startPoint, endPoint, tracePaint);
                        }

                        
                    }
                }
            }

            #region INotifyPropertyChanged implementation
            /// <summary>
            /// The outer view model's PropertyChanged subscriptions are attached to this event.
            /// </summary>
            public event PropertyChangedEventHandler PropertyChanged;
            void OnPropertyChanged([CallerMemberName] string name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            #endregion
        }

        #region class implementation

        /// <summary>
        /// Last clip size seen. It starts at 0, so the first paint with a non-zero size sets the
        /// scale.
        /// </summary>
        float _canvasWidth, _canvasHeight;

        public ICommand UpdatedUserInteraction { get; private set; }

        public ICommand PaintCanvasCommand { get; private set; }

        public ICommand Draw { get; private set; }

        public TraceViewViewModel()
        {
            lock (_instanceLock)
            {
                if (_instance == null)
                {
                    _instance = new TraceViewViewModelInstance();
                }
            }

            // The surface's paint event arrives through this command and is forwarded to
            // RefreshCanvas.
            PaintCanvasCommand = new Command<SKPaintGLSurfaceEventArgs>(r =>
            {
                RefreshCanvas(r);
            });
        }

        public void SetTraceData(int[] trace)
        {
            // Stored only; nothing is redrawn or raised here, so the change appears on the next
            // paint.
            _instance.Trace = trace;
        }

        public void SetZeroLevel(int zerolevel)
        {
            _instance.ZeroLevel = zerolevel;
        }

        public void RefreshCanvas(SKPaintGLSurfaceEventArgs e)
        {
            var canvas = e.Surface.Canvas;
            // Clearing first removes the previous frame, because DrawTrace only adds lines.
            canvas.Clear(SKColors.WhiteSmoke);
            // The size is read again whenever the canvas width or height changes, so a later
            // canvas resize updates the scale.
            if (_canvasWidth != canvas.LocalClipBounds.Width || _canvasHeight != canvas.LocalClipBounds.Height)
            {
                _canvasWidth = canvas.LocalClipBounds.Width;
                _canvasHeight = canvas.LocalClipBounds.Height;
                _instance.SetCanvasSize(_canvasWidth, _canvasHeight);
            }
      

            _instance.DrawTrace(canvas);

        }

        #region INotifyPropertyChanged implementation

        /// <summary>
        /// Handlers from every view model end up on the one shared event.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            add { _instance.PropertyChanged += value; }
            remove { _instance.PropertyChanged -= value; }
        }

        #endregion

        #endregion

    }
}
