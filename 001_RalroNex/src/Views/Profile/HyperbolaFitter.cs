/*
 * Draws the movable marker from the base class plus a red hyperbola anchored at the marker's trace
 * and sample position. HyperbolaCurve builds the curve from the rounded marker position, the zero
 * level offset, trace interval, frequency and velocity. The curve is recorded into a cached
 * picture, and that picture is replayed on every Draw. It is recorded again only when the velocity
 * differs from the last recorded one or the marker moved since the previous frame. Both static
 * conversion delegates on MarkerMover must be set before Draw runs.
 */
using System;
using System.Collections.Generic;
using RalroNex.Models;
using SkiaSharp;

namespace RalroNex.Views.Profile
{
    public class HyperbolaFitter : MarkerMover
    {
        #region Fields

        readonly SKPaint _hyperbolaPaint;
        SKPicture _pictureToDraw;
        /// <summary>
        /// Velocity used for the cached picture; a different value passed to Draw triggers a new
        /// recording.
        /// </summary>
        float _velocity;

        #endregion

        #region Properties

        /// <summary>
        /// One-shot request, consumed by the next Draw, to move the marker to the middle of the
        /// canvas.
        /// </summary>
        public bool PlaceInCenter { get; set; }

        #endregion

        #region Lifecycle

        public HyperbolaFitter(float displayDensity) : base(displayDensity)
        {
            _hyperbolaPaint = new SKPaint()
            {
                FilterQuality = SKFilterQuality.High,
                Color = SKColors.Red,
                StrokeCap = SKStrokeCap.Round,
                StrokeWidth = 2f,
                Style = SKPaintStyle.Stroke
            };
        }

        #endregion

        #region Methods

        public void Draw(SKCanvas gpuCanvas, float normalizedGain, int zeroLevelOffset, float traceInterval, float frequency, float velocity)
        {
            if (PlaceInCenter)
            {
                Location = new SKPoint(gpuCanvas.LocalClipBounds.MidX, gpuCanvas.LocalClipBounds.MidY);
                PlaceInCenter = false;
            }
            // Screen Y of sample zeroLevelOffset on trace 0; the base class refuses arrow steps
            // and drags above this line.
            minY = ConvertTraceSampleToXYFunc(0f, zeroLevelOffset).Y;

            // Must be read before the base Draw, which clears _positionUpdated; otherwise a moved
            // marker would leave the old curve in place.
            var repaintBackGround = _positionUpdated;
            Draw(gpuCanvas, normalizedGain, true, true);

            if (_velocity != velocity || repaintBackGround)
            {
                using (var skPictureRecorder = new SKPictureRecorder())
                {
                    using (var pictureCanvas = skPictureRecorder.BeginRecording(gpuCanvas.LocalClipBounds))
                    {
                        // X of the result is the fractional trace and Y the fractional sample;
                        // both are rounded below, and passed as sample first, then trace.
                        var sampleStep = ConvertXYToTraceSampleFunc(Location.X, Location.Y);

                        var numPoints = 201;
                        // Requests 201 curve points, which are turned back into screen points and
                        // joined into one polyline.
                        List<HyperbolaPoint> hyperbolaPoints = HyperbolaCurve.CalculateHyperbolaCurve((int)Math.Round(sampleStep.Y), (int)Math.Round(sampleStep.X), zeroLevelOffset, traceInterval, frequency, velocity, numPoints);
                        var skPath = new SKPath();
                        var isFirst = true;
                        foreach (var hyperbolaPoint in hyperbolaPoints)
                        {
                            var nextPoint = ConvertTraceSampleToXYFunc(hyperbolaPoint.Trace, hyperbolaPoint.Sample);
                            // The first point starts the path and every later point extends it; an
                            // empty point list leaves an empty path.
                            if (isFirst)
                            {
                                skPath.MoveTo(nextPoint.X, nextPoint.Y);
                                isFirst = false;
                            }
                            else
                            {
                                skPath.LineTo(nextPoint.X, nextPoint.Y);
                            }
                        }
                        pictureCanvas.DrawPath(skPath, _hyperbolaPaint);
                        _pictureToDraw = skPictureRecorder.EndRecording();
                        _velocity = velocity;
                    }
                }
            }

            gpuCanvas.DrawPicture(_pictureToDraw);
        }
        #endregion
    }
}
