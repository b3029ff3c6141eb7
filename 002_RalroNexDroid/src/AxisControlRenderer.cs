/*
 * Draws the tick marks, tick labels and unit caption of an AxisControl onto the canvas of a
 * slider-based native Android view. On the first draw, OnDraw converts the element's size to
 * pixels and derives the tick count and spacing from text width and view height, then caches them
 * in fields. Each draw then picks the horizontal or vertical routine from the element's
 * Orientation. The vertical routine asks GetScaleDetails for a rounded start, end and step.
 * Changes to AxisStart or AxisEnd only trigger a redraw.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Android.Graphics;
using Android.Graphics.Drawables;
using RalroNex.UserControls;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using SKSize = SkiaSharp.SKSize;


using RalroNex.Droid;

[assembly: ExportRenderer(typeof(AxisControl), typeof(AxisControlRenderer))]
namespace RalroNex.Droid
{
    /// <summary>
    /// Renderer class for native platform implementation of AxisControl.
    /// </summary> 
    public class AxisControlRenderer : SliderRenderer
    {
        public enum EnumOrientation { Horizontal, Vertical };
        public float _density;
        public float _scaledDensity;
        public Paint paint = new Paint() { Color = Android.Graphics.Color.DarkGray, TextSize = 12 };

        public float w;
        public float hValue;
        public int tickMargin;
        public int textMargin;
        public int htickC;
        public int vstepCount;

        public string xaxisLabel;
        public string xaxisunits;
        public string yaxisunits;
        public string htext;
        public string vtext;
        public double tickFrequencySize;

        public double hMaximum;
        public double vMaximum;
        public double hMinimum;
        public double vMinimum;
        public double vtickScale;
        public double vOffSet;
        public double hTickLength;
        public double vTickLength;
        public double vValue;

        public decimal vminimumValue;
        public decimal vmaximumValue;
        public decimal vtickStart;
        public decimal vtickEnd;
        public decimal vtickStep;
        public decimal vtickValue;

        public Xamarin.Forms.Size size;

        public bool renDimensions;

        public AxisControlRenderer(Android.Content.Context context) : base(context)
        {
            // Lets OnDraw run for this view, so the tick bars are drawn before the base slider
            // drawing.
            this.SetWillNotDraw(false);
            _density = Resources.DisplayMetrics.Density;
            _scaledDensity = Resources.DisplayMetrics.ScaledDensity;
            renDimensions = false;
            tickMargin = 1;
            textMargin = 3;

        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == null)
                return;

            // Axis bounds are read at draw time, so a redraw is enough. These two changes are not
            // passed on to the base renderer.
            if (e.PropertyName == "AxisEnd" || e.PropertyName == "AxisStart")
            {
                Invalidate(); return;
            }
            base.OnElementPropertyChanged(sender, e);
        }

        protected override void OnDraw(Android.Graphics.Canvas canvas)
        {
            paint.SetTypeface(Typeface.DefaultBold);

            // Runs once per renderer. The steps below multiply fields in place, so repeating them
            // would compound the density factor on every frame.
            if (renDimensions == false)
            {
                size = new Xamarin.Forms.Size(RenderedWidth(), RenderedHeight());

                //Dynamic calc axis values
                paint.TextSize *= _density;//set it there, meed access to context
                tickMargin *= (int) _density;
                textMargin *= (int) _density;
                xaxisLabel = "Time[s]";
                // Each horizontal tick slot is twice the width of the sample label. For example, a
                // 1080 px wide control with w = 120 gives htickC = 9 and ticks 135 px apart.
                w = paint.MeasureText(xaxisLabel) * 2;
                htickC = (int) Math.Ceiling(size.Width / w);
                tickFrequencySize = size.Width / (htickC - 1);
                // Uses one vertical step per 80 px of height, so 400 px gives 5 steps.
                vstepCount = (int) (size.Height / 80);
                renDimensions = true;
            }

            // Compares enum names, so this matches any Orientation value named Vertical.
            if (((AxisControl) Element).Orientation.ToString() == EnumOrientation.Vertical.ToString())
            {
                RenderVerticalTickBar(canvas);
            }
            else
            {
                RenderHorizontalTickBar(canvas);
            }

            base.OnDraw(canvas);
        }


        public double RenderedWidth()
        {
            double width = _density * ((AxisControl) Element).Width;
            return width;
        }

        public double RenderedHeight()
        {
            double height = _density * ((AxisControl) Element).Height;
            return height;
        }

        private void RenderHorizontalTickBar(Android.Graphics.Canvas canvas)
        {
            xaxisunits = ((AxisControl) Element).Units;
            hMaximum = ((AxisControl) Element).AxisEnd;
            hMinimum = ((AxisControl) Element).AxisStart;
            hTickLength = ((AxisControl) Element).TickLength * _density;
            // Walks ticks from c = htickC - 1 down to 0, and the label value grows as c falls. For
            // example, AxisStart 0, AxisEnd 10 and htickC 6 give 0.0 at c = 5 and 8.0 at c = 1.
            for (var c = htickC - 1; c >= 0; c--)
            {
                htext = (hMinimum + ((hMaximum - hMinimum) / (htickC - 1)) * (htickC - 1 - c)).ToString("0.0",
                    CultureInfo.InvariantCulture);

                // Without ReverseDirection, c = htickC - 1 sits at x = 0 and c = 0 sits at the
                // full width. ReverseDirection mirrors this.
                hValue = (float) (((AxisControl) Element).ReverseDirection == true
                    ? tickFrequencySize * c
                    : tickFrequencySize * (htickC - 1 - c));

                // The last slot shows the units text instead of a value and gets no tick line.
                if (c == 0)
                {
                    htext = xaxisunits;
                    canvas.DrawText(htext, hValue - (paint.MeasureText(xaxisLabel)) / 2.5f, 10 * _density,
                        paint);
                }
                else
                {
                    canvas.DrawText(htext, hValue - tickMargin + 1 - (paint.MeasureText(htext) / 2),
                        10 * _density, paint);
                    canvas.DrawLine(hValue - tickMargin + 1, (float) (size.Height + hTickLength),
                        hValue - tickMargin + 1, (float) (size.Height + tickMargin - hTickLength + 3),
                        paint);
                }
            }
        }


        private void RenderVerticalTickBar(Android.Graphics.Canvas canvas)
        {
            yaxisunits = ((AxisControl) Element).Units;
            vTickLength = ((AxisControl) Element).TickLength * _scaledDensity;
            vMaximum = ((AxisControl) Element).AxisEnd;
            vMinimum = ((AxisControl) Element).AxisStart;
            vminimumValue = (decimal) vMinimum;
            vmaximumValue = (decimal) vMaximum;

            // A minimum of 3 keeps the divisor stepCount - 1 in GetScaleDetails at 2 or more.
            vstepCount = vstepCount < 3 ? 3 : vstepCount;
            var vscaleDetails = GetScaleDetails(vminimumValue, vmaximumValue, vstepCount);
            // Gives pixels per axis unit, and vOffSet shifts zero down when the axis starts below
            // it. With AxisStart -10, AxisEnd 30 and a height of 400, the scale is 10 and the
            // offset is 100. Tick 0 then lands at y = 100 and tick 20 at y = 300, lower on the
            // canvas.
            vtickScale = size.Height / (vMaximum - vMinimum);
            vOffSet = vMinimum < 0 ? vMinimum * vtickScale * (-1) : 0;
            vtickStart = vscaleDetails.Item1;
            vtickEnd = vscaleDetails.Item2;
            vtickStep = vscaleDetails.Item3;
            vtickValue = vtickStart;

            while (vtickValue <= (decimal) vMaximum)
            {
                // Only ticks at zero or above are drawn, and only when they sit at least 30 px
                // above the bottom of the view.
                if ((double) (double) vtickValue >= 0)
                {
                    vValue = ((double) vtickValue * vtickScale) + vOffSet;
                    if (vValue >= 0 && vValue <= (size.Height - 30))
                    {
                        vtext = vtickValue.ToString("0.0", CultureInfo.InvariantCulture);
                        //draw tick measure
                        canvas.DrawLine((float) size.Width, (float) vValue, (float) (size.Width - textMargin - vTickLength),
                            (float) vValue, paint);
                        //draw text tick value
                        canvas.DrawText(vtext, textMargin, (float) (vValue + textMargin + 2), paint);
                    }
                }

                // The loop starts at the rounded start from GetScaleDetails, which can lie below
                // AxisStart. Such ticks are skipped by the position check.
                vtickValue += vtickStep;
            }

            canvas.DrawText(yaxisunits, textMargin, (float) (size.Height + vTickLength), paint);
        }


        //For dicision of intervals of ticks)
        private static Tuple<decimal, decimal, decimal> GetScaleDetails(decimal min, decimal max, int stepCount)
        {
            // Widens the range by a millionth of itself on each side, or by a fixed 0.000001 when
            // min equals max. Bounds that land exactly on a step then still round outward, and the
            // range is never zero.
            var epsilon = (max - min) / 1000000;
            if (epsilon == 0) epsilon = 0.000001M;
            max += epsilon;
            min -= epsilon;

            var range = max - min;
            var rawStep = range / (stepCount - 1);
            var validSteps = new decimal[]
            {
                1M, 1.5M, 2M, 2.5M, 5M, 7.5M, 10M
            };

            // scale moves rawStep into the range 1 to 10. For example, min 0, max 100 and
            // stepCount 5 give rawStep of about 25.00005, scale 0.1 and normalizedStep 2.500005.
            // The chosen step is then 5 and s = 50, so the result is (-50, 150, 50).
            var scale = (decimal) Math.Pow(10, -Math.Floor(Math.Log10((double) Math.Abs(rawStep))));
            var normalizedStep = rawStep * scale;
            var step = validSteps.First(n => n >= normalizedStep);
            var s = step / scale;

            // Snaps both bounds outward to multiples of s.
            var scaledMax = Math.Ceiling(max / s) * s;
            var scaledMin = Math.Floor(min / s) * s;

            return new Tuple<decimal, decimal, decimal>(scaledMin, scaledMax, s);
        }
    }
}
