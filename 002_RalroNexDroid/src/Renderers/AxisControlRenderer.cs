/*
 * Draws axis labels and tick marks for an AxisControl on top of its slider rendering. Property
 * changes to the axis range or zoom mode only trigger a redraw. OnDraw scales the paint sizes by
 * screen density once and measures the control in pixels. It then draws either a horizontal bar of
 * evenly spaced labels or a vertical bar of rounded tick values. The vertical ticks come from
 * GetScaleDetails, and only values of zero and above are drawn. Every draw overwrites the shared
 * fields with fresh values.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Android.Content;
using Android.Graphics;
using RalroNex.UserControls;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Debug = System.Diagnostics.Debug;
using Exception = System.Exception;
using Math = System.Math;

[assembly: ExportRenderer(typeof(AxisControl), typeof(RalroNex.Droid.Renderers.AxisControlRenderer))]
namespace RalroNex.Droid.Renderers
{
    public class AxisControlRenderer : SliderRenderer
    {
        private enum EnumOrientation
        {
            Horizontal,
            Vertical,
        }

        /// <summary>
        /// TextSize here is in dp; OnDraw multiplies it by density once.
        /// </summary>
        private readonly Paint _paint = new Paint
        {
            Color = Android.Graphics.Color.DarkGray,
            TextSize = 12
        };

        private readonly float _density;
        private readonly float _scaledDensity;

        private float _hValue;
        private int _tickMargin;
        private int _textMargin;
        private int _hTickC;
        private int _vstepCount;

        private string _xAxisLabel;
        private string _xAxisUnits;
        private string _yAxisUnits;
        private string _hText;
        private string _vText;

        private double _tickFrequencySize;
        private double _hMaximum;
        private double _vMaximum;
        private double _hMinimum;
        private double _vMinimum;
        private double _vTickScale;
        private double _vOffSet;
        private double _hTickLength;
        private double _vTickLength;

        private decimal _vMinimumValue;
        private decimal _vMaximumValue;
        private decimal _vTickStart;
        private decimal _vTickEnd;
        private decimal _vTickStep;
        private decimal _vTickValue;

        private Size _size;

        private bool _renDimensions;

        private const double VERTICAL_AXIS_MARGIN = 5;

        public AxisControlRenderer(Context context) : base(context)
        {
            // Views flagged as not drawing skip OnDraw; clearing the flag lets the axis painting
            // run.
            SetWillNotDraw(false);

            _density = Resources.DisplayMetrics.Density;
            _scaledDensity = Resources.DisplayMetrics.ScaledDensity;
            _renDimensions = false;
            // Margins start in dp and become pixels on the first draw.
            _tickMargin = 1;
            _textMargin = 3;
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A null property name is dropped entirely, with no redraw and no base handling.
            if (e.PropertyName == null)
            {
                return;
            }

            // This is a substring match, so any property name containing one of these words only
            // triggers a redraw and bypasses the base handler.
            if (new[] { "AxisEnd", "AxisStart", "ZoomMode" }.Any(s => e.PropertyName.Contains(s)))
            {
                Invalidate();
            }
            else
            {
                base.OnElementPropertyChanged(sender, e);
            }
        }

        protected override void OnDraw(Canvas canvas)
        {
            try
            {
                // Zoom mode uses a regular sans-serif face; otherwise labels are bold.
                _paint.SetTypeface(((AxisControl)Element).ZoomMode ? Typeface.SansSerif : Typeface.DefaultBold);

                //Only want to do this once
                if (!_renDimensions)
                {
                    _paint.TextSize *= _density;
                    // The cast truncates density. At density 2.75 the margins become 1*2 = 2 and
                    // 3*2 = 6 pixels.
                    _tickMargin *= (int)_density;
                    _textMargin *= (int)_density;

                    _xAxisLabel = "Time[s]";
                    
                    _renDimensions = true;
                }

                // Element sizes are in dp; multiplying by density gives pixels.
                _size = new Size(RenderedWidth(), RenderedHeight());

                //setting _hTickc for x axis
                var textWidth = _paint.MeasureText(_xAxisLabel)*2;
                // The tick count depends on twice the width of the time label. Example: at a width
                // of 600 px with a 50 px label, textWidth is 100, so there are 6 ticks spaced
                // 600/5 = 120 px apart. A 400 px height gives 5 vertical steps.
                _hTickC = (int)Math.Ceiling(_size.Width / textWidth);
                _tickFrequencySize = (_size.Width) / (_hTickC - 1);
                _vstepCount = (int) (_size.Height/80);

                //render axis tick bars
                if (((AxisControl) Element).Orientation.ToString() == EnumOrientation.Vertical.ToString())
                {
                    RenderVerticalTickBar(canvas);
                }
                else
                {
                    RenderHorizontalTickBar(canvas);
                }
                
                // The base slider is drawn after the ticks, so it paints over them.
                base.OnDraw(canvas);
            }
            catch (Exception)
            {
                //ignore 
            }
        }

        public double RenderedWidth()
        {
            return _density * ((AxisControl)Element).Width;
        }

        public double RenderedHeight()
        {
            return _density * ((AxisControl)Element).Height;
        }

        private void RenderHorizontalTickBar(Canvas canvas)
        {
            _xAxisUnits = ((AxisControl)Element).Units;
            _hMaximum = ((AxisControl) Element).AxisEnd;
            _hMinimum = ((AxisControl) Element).AxisStart;

            _hTickLength = ((AxisControl) Element).TickLength * _density;

            
            // The value for tick i is min + (max − min)/(n − 1)·(n − 1 − i). With min 0, max 10
            // and n 6, i = 5 gives 0.00 and i = 1 gives 8.00.
            for (int i = _hTickC - 1; i >= 0; i--)
            {
                _hText = (_hMinimum + ((_hMaximum - _hMinimum) / (_hTickC - 1) * (_hTickC - 1 - i))).ToString("0.00", CultureInfo.InvariantCulture);
                
                // Not reversed, i = 5 sits at x 0 and i = 1 at x 480. Reversed, x = 120·i, which
                // puts the minimum at the right edge.
                _hValue = (float) (((AxisControl)Element).ReverseDirection ? (_tickFrequencySize) * i : (_tickFrequencySize) * (_hTickC - 1 - i));
                // The last slot shows the units text instead of a value and gets no tick line. It
                // is pulled 10 px left plus 1/2.5 of the time label's width so it stays inside the
                // edge.
                if (i == 0)
                {
                    _hValue -= 10;
                    _hText = _xAxisUnits;
                    canvas.DrawText(_hText, _hValue - _paint.MeasureText(_xAxisLabel) / 2.5f, 10 * _density, _paint);
                }
                else
                {
                    // Each label is centred on its tick at a fixed baseline 10 dp from the top.
                    canvas.DrawText(_hText, _hValue - _tickMargin + 1 - _paint.MeasureText(_hText) / 2, 10 * _density, _paint);
                    canvas.DrawLine(_hValue - _tickMargin + 1, (float)(_size.Height + _hTickLength), _hValue - _tickMargin + 1, (float) (_size.Height + _tickMargin - _hTickLength + 3) , _paint);
                }
            }
        }
        
        private void RenderVerticalTickBar(Canvas canvas)
        {
            _yAxisUnits = ((AxisControl)Element).Units;

            // Tick length uses the font scaling factor here, while the horizontal bar uses plain
            // density.
            _vTickLength = ((AxisControl) Element).TickLength * _scaledDensity;
            _vMaximum = ((AxisControl) Element).AxisEnd;
            _vMinimum = ((AxisControl) Element).AxisStart;
            _vMinimumValue = (decimal) _vMinimum;
            _vMaximumValue = (decimal) _vMaximum;
            

            // At least 3 steps, which keeps the step count in GetScaleDetails above 1.
            _vstepCount = _vstepCount < 3 ? 3 : _vstepCount;

            
            
            // For min −10, max 30 and 5 steps, this yields start −15, step 15. The loop then skips
            // −15 as negative and draws 0 at y 100 and 15 at y 250. It skips 30 because y 400 lies
            // within 10 px of the bottom.
            var (tickStart, tickEnd, tickStep) = GetScaleDetails(_vMinimumValue, _vMaximumValue, _vstepCount);
            // Together with the offset, this maps AxisStart to y 0 at the top and AxisEnd to the
            // full height. Example: min −10, max 30, height 400 gives a scale of 10 and an offset
            // of 100.
            _vTickScale = _size.Height / (_vMaximum - _vMinimum);
            _vOffSet = _vMinimum * _vTickScale * -1;

            _vTickStart = tickStart;
            _vTickEnd = tickEnd;
            _vTickStep = tickStep;

            _vTickValue = _vTickStart;

            // Draw for zero and above
            while (_vTickValue <= (decimal) _vMaximum)
            {
                // Negative tick values are stepped over, so only zero and above get a tick.
                if ((double) _vTickValue < 0)
                {
                    _vTickValue += _vTickStep;
                    continue;
                }

                var tickY = (double) _vTickValue * _vTickScale + _vOffSet;

                //keep away from Edges
                if (tickY < 0 || tickY > _size.Height - 10)
                {
                    _vTickValue += _vTickStep;
                    continue;
                }

                tickY = tickY < 0 ? 0 : tickY;

                _vText =  _vTickValue.ToString("0.00", CultureInfo.InvariantCulture);

                // Tick bar
                canvas.DrawLine((float) _size.Width, (float) tickY, (float) (_size.Width - _textMargin - _vTickLength), (float) tickY, _paint);

                // The label sits at the left margin, with its baseline a little below the tick.
                canvas.DrawText(_vText, _textMargin, (float) (tickY + _textMargin + 2), _paint);

                _vTickValue += _vTickStep;
            }

            // The units text goes at the bottom-left, 5 px above the bottom edge.
            canvas.DrawText(_yAxisUnits, _textMargin, (float)(_size.Height - VERTICAL_AXIS_MARGIN), _paint); 
        }

        /// <summary>
        /// Chooses a step from the 1, 1.5, 2, 2.5, 5, 7.5, 10 series scaled by a power of ten.
        /// stepCount must be at least 2. Example: min 0, max 100 and 5 steps give a rough step of
        /// 25.00005, normalized 2.500005, so a step of 5 * 10 = 50. The
        /// tuple is (lower start, upper end, step), here (-50, 150, 50).
        /// </summary>
        private static (decimal, decimal, decimal) GetScaleDetails(decimal min, decimal max, int stepCount)
        {
            // If min and max are very close together then pad
            decimal diff = (max - min) / 1000000M;
            // Equal min and max would give a zero range and an undefined logarithm, so a fixed pad
            // keeps the range positive.
            if (diff == 0.0M)
            {
                diff = 0.000001M;
            }

            // Just in case
            max += diff;
            min -= diff;

            // Work out required range
            decimal diffCalc = max - min;

            // Work out rough steps
            decimal roughStep = diffCalc / (stepCount - 1);

            // Work out non-rough step
            decimal[] goodNormalizedSteps =
            {
                1.0M,
                1.5M,
                2M,
                2.5M,
                5M,
                7.5M,
                10M
            };

            // This multiplier moves the rough step into the 1 to 10 range. A rough step of
            // 10.00002 gives a power of 0.1 and a normalized step of 1.000002, which selects 1.5
            // and so a step of 15.
            decimal stepPower = (decimal) Math.Pow(10, -Math.Floor(Math.Log10((double) Math.Abs(roughStep))));
            decimal normalizedStep = roughStep * stepPower;

            // Picks the smallest entry not below the normalized step; 10 is the last entry.
            var goodNormalizedStep =
                goodNormalizedSteps.First(n => n >= normalizedStep);

            decimal stepSize = goodNormalizedStep / stepPower;

            // Work out the min and max
            decimal scaledMax = Math.Ceiling(max / stepSize) * stepSize;
            decimal scaledMin = Math.Floor(min / stepSize) * stepSize;

            return (scaledMin, scaledMax, stepSize);
        }
    }

}
