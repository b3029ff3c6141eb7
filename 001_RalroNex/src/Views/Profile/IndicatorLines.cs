/*
 * Draws dashed guide lines from the top edge down to a point and, except for surface markers, from
 * the left edge across to it. It also draws a text label beside each line. The drawing is recorded
 * into a cached picture that is replayed every frame. It is recorded again only when the point
 * changes or ForceRedraw is set; Reset makes the next Draw record again for any on-canvas point.
 */
using SkiaSharp;

namespace RalroNex.Views.Profile
{
    public class IndicatorLines
    {
        #region Fields

        readonly float _displayDensity;
        readonly SKPaint _dottedLinesPaint;
        readonly SKPaint _labelPaint;
        SKPicture _pictureToDraw;
        /// <summary>
        /// Point of the cached picture; compared with the incoming point to decide whether to
        /// record again.
        /// </summary>
        SKPoint _location;
        #endregion

        #region Properties
        /// <summary>
        /// Forces one re-record even at an unchanged point, for example when only the label text
        /// changed; cleared after recording.
        /// </summary>
        public bool ForceRedraw { get; set; }

        #endregion


        #region Lifecycle

        public IndicatorLines(float displayDensity)
        {
            _dottedLinesPaint = new SKPaint()
            {
                Color = SKColor.Parse("#ffffff"),
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 1,
                StrokeCap = SKStrokeCap.Square,
                PathEffect = SKPathEffect.CreateDash(new float[] { 20, 20 }, 20)
            };

            _labelPaint = new SKPaint()
            {
                Color = SKColor.Parse("#ffffff"),
                Typeface = SKTypeface.FromFamilyName("Roboto"),
                TextSize = 12 * displayDensity
            };
            _displayDensity = displayDensity;
        }

        #endregion

        #region Methods
        public void Reset()
        {
            // (-1,-1) never equals a point passed in from the canvas, so the next Draw records
            // again.
            _location = new SKPoint(-1, -1);
        }

        public void Draw(SKCanvas gpuCanvas, SKPoint location, string xAxisTextValue, string yAxisTextValue, bool isSurfaceMarker, int xAxisTextOffset = 0, int yAxisTextOffset = 0)
        {
            if (_location != location || ForceRedraw)
            {
                using (var skPictureRecorder = new SKPictureRecorder())
                {
                    using (var pictureCanvas = skPictureRecorder.BeginRecording(gpuCanvas.LocalClipBounds))
                    {
                        var position = location;
                        // Labels sit 15 density units from the lines and from the canvas edges.
                        var textPosition = 15 * _displayDensity;

                        pictureCanvas.DrawPath(CreateIndicatorLines(position, !isSurfaceMarker), _dottedLinesPaint);
                        // X label goes right of the vertical line near the top edge, pushed down
                        // by xAxisTextOffset density units.
                        pictureCanvas.DrawText(xAxisTextValue,
                            position.X + textPosition,
                            textPosition + (xAxisTextOffset * _displayDensity),
                            _labelPaint);
                        if (!isSurfaceMarker)
                        {
                            // Y label goes near the left edge, below the horizontal line, pushed
                            // right by yAxisTextOffset density units.
                            pictureCanvas.DrawText(yAxisTextValue,
                                textPosition + (yAxisTextOffset * _displayDensity),
                                position.Y + textPosition,
                                _labelPaint);
                        }

                        _pictureToDraw = skPictureRecorder.EndRecording();
                        _location = location;
                        ForceRedraw = false;
                    }
                }
            }

            gpuCanvas.DrawPicture(_pictureToDraw);
        }

        /// <summary>
        /// Vertical segment from the top edge always; horizontal segment from the left edge only
        /// when the flag is true.
        /// </summary>
        SKPath CreateIndicatorLines(SKPoint location, bool IsNotSurfaceMarker)
        {
            var lineCoords = new SKPath();

            lineCoords.MoveTo(location.X, 0);
            lineCoords.LineTo(location);
            if (IsNotSurfaceMarker)
            {
                lineCoords.MoveTo(0, location.Y);
                lineCoords.LineTo(location);
            }
            return lineCoords;
        }
        #endregion
    }
}
