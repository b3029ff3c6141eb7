/*
 * Shows a draggable marker on a trace and sample grid: a translucent ring, crosshair, direction
 * arrows and OK and Cancel buttons around Location. It turns taps and drags into moves or actions.
 * Two static delegates, shared by all instances, convert between screen XY and trace/sample
 * coordinates and must be assigned before any move or snap. A tap on an arrow steps the marker by
 * one whole trace or sample. A drag that starts inside the collision box moves the marker by the
 * drag distance, limited to the canvas bounds captured on the first Draw and to minY. Setting
 * Location marks the marker dirty, and Draw then records its cached picture again and clears the
 * flag.
 */
using System;
using RalroNex.Models.Enums;
using RalroNex.Models.UserInteraction;
using SkiaSharp;

namespace RalroNex.Views.Profile
{
    public class MarkerMover
    {
        #region Fields

        /// <summary>
        /// Alpha out of 255 for the backdrop and arrows, about half transparent.
        /// </summary>
        const byte _backdropAlpha = 125;
        /// <summary>
        /// 255 / 3.75 = 68, the gray level of the backdrop at zero gain.
        /// </summary>
        const byte _backdropColorRGBComponentsValue = (byte)(255 / 3.75);

        readonly SKPaint _backdropPaint, _arrowsPaint, _crossHairPaint, _buttonsBackdropPaint, _buttonOkPaint, _buttonCancelPaint;
        SKPoint _okButtonCenter, _cancelButtonCenter;
        /// <summary>
        /// Null until the first Draw captures the device clip bounds; while null, drags are not
        /// limited to the canvas.
        /// </summary>
        SKRect? _canvasClipBounds;
        SKPicture _picureToDraw;
        /// <summary>
        /// Gain of the cached picture; a different gain triggers a new recording because the
        /// backdrop shade depends on it.
        /// </summary>
        float _previousGain;

        protected readonly float _displayDensity;
        protected float markerXRenderOffset;
        protected float markerYRenderOffset;
        /// <summary>
        /// Smallest screen Y the marker may reach by arrow steps or drags; set by derived classes.
        /// </summary>
        protected float minY;
        #endregion

        #region Properties

        /// <summary>
        /// Maps (trace, sample) to a screen point.
        /// </summary>
        public static Func<float, float, SKPoint> ConvertTraceSampleToXYFunc { get; set; }
        /// <summary>
        /// Maps a screen point to an SKPoint whose X is the fractional trace and Y the fractional
        /// sample.
        /// </summary>
        public static Func<double, double, SKPoint> ConvertXYToTraceSampleFunc { get; set; }

        SKPoint _location;
        public SKPoint Location
        {
            get
            {
                return _location;
            }
            set
            {
                _location = value;
                // Every assignment marks the marker dirty, even when the value is unchanged.
                _positionUpdated = true;
            }
        }

        /// <summary>
        /// Ring and arrow size: 80 density units, so 160 px at density 2.
        /// </summary>
        int Radius => (int)(80 * _displayDensity);
        int ButtonsRadius => (int)(20 * _displayDensity);

        /// <summary>
        /// Half-width of the square drag hit box: 80 + 5 × 20 = 180 density units, wide enough to
        /// take in the buttons.
        /// </summary>
        int CollisionBoxSize => Radius + (ButtonsRadius * 5);

        protected bool _positionUpdated = true;
        #endregion

        #region Lifecycle

        public MarkerMover(float displayDensity)
        {
            _displayDensity = displayDensity;

            _backdropPaint = new SKPaint()
            {
                Color = SKColors.Black.WithAlpha(_backdropAlpha),
                Style = SKPaintStyle.Stroke,
                StrokeCap = SKStrokeCap.Square,
                StrokeWidth = Radius / 2f
            };

            _buttonsBackdropPaint = new SKPaint()
            {
                Color = SKColors.Black.WithAlpha(_backdropAlpha),
                Style = SKPaintStyle.StrokeAndFill
            };

            _crossHairPaint = new SKPaint()
            {
                Color = SKColor.Parse("#ffffff"),
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 2,
                StrokeCap = SKStrokeCap.Square
            };

            _arrowsPaint = new SKPaint()
            {
                Color = SKColor.Parse("#ffffff").WithAlpha(_backdropAlpha),
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 4,
                StrokeCap = SKStrokeCap.Round
            };

            _buttonOkPaint = new SKPaint()
            {
                Color = SKColors.White,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 4.0f,
                StrokeCap = SKStrokeCap.Square
            };

            _buttonCancelPaint = new SKPaint()
            {
                Color = SKColors.White,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 4.0f,
                StrokeCap = SKStrokeCap.Square
            };
        }

        #endregion

        #region Methods

        /// <summary>
        /// Hit test against the square collision box, without the offsets that a drag needs.
        /// </summary>
        public bool EncapsulatesPoint(float x, float y) => EncapsulatesPoint(new SKPoint(x, y), out _, out _);

        bool EncapsulatesPoint(SKPoint point, out float xOffset, out float yOffset)
        {
            xOffset = Location.X - point.X;
            yOffset = Location.Y - point.Y;
            // The box is a square, not a circle, so corners count as hits.
            return (Math.Abs(xOffset) <= CollisionBoxSize) && (Math.Abs(yOffset) <= CollisionBoxSize);
        }

        /// <summary>
        /// Each arrow's hit zone is the band from Radius/2 to Radius along one axis, at most
        /// Radius/2 off that axis. At density 1 (Radius 80), a tap 60 px left and 10 px below the
        /// center selects Left.
        /// </summary>
        bool DirectionalArrowPressed(SKPoint point, bool allowVerticalMovement = true, bool allowHorizontalMovement = true)
        {
            var directionalArrowPressed = false;
            var direction = MarkerMoverDirection.Unset;
            var xOffset = Location.X - point.X;
            var yOffset = Location.Y - point.Y;
            var xOffsetAbs = Math.Abs(xOffset);
            var yOffsetAbs = Math.Abs(yOffset);
            if ((xOffsetAbs <= Radius) && (xOffsetAbs > (Radius / 2)) && (yOffsetAbs <= Radius / 2))
            {
                // The offset is center minus tap, so a positive value means the tap lies left of
                // the center.
                direction = xOffset > 0 ? MarkerMoverDirection.Left : MarkerMoverDirection.Right;
                directionalArrowPressed = allowHorizontalMovement;
            }
            else if ((yOffsetAbs <= Radius) && (yOffsetAbs > (Radius / 2)) && (xOffsetAbs <= Radius / 2))
            {
                // Screen Y grows downward, so a tap above the center moves the marker Up, to a
                // lower sample index.
                direction = yOffset > 0 ? MarkerMoverDirection.Up : MarkerMoverDirection.Down;
                directionalArrowPressed = allowVerticalMovement;
            }

            if (directionalArrowPressed)
            {
                // Rounding before stepping snaps the marker to whole traces and samples, even when
                // it was dropped between them.
                var sampleStep = ConvertXYToTraceSampleFunc(Location.X, Location.Y);
                switch (direction)
                {
                    case MarkerMoverDirection.Up:
                        sampleStep.Y = (float)Math.Round(sampleStep.Y) - 1;
                        break;
                    case MarkerMoverDirection.Down:
                        sampleStep.Y = (float)Math.Round(sampleStep.Y) + 1;
                        break;
                    case MarkerMoverDirection.Right:
                        sampleStep.X = (float)Math.Round(sampleStep.X) + 1;
                        break;
                    case MarkerMoverDirection.Left:
                        sampleStep.X = (float)Math.Round(sampleStep.X) - 1;
                        break;
                }
                var newPosition = ConvertTraceSampleToXYFunc(sampleStep.X, sampleStep.Y);
                // A step that would land above minY is ignored, but it still counts as an arrow
                // press.
                if (newPosition.Y >= minY)
                {
                    Location = newPosition;
                }
            }

            // A tap that misses the arrows also resets the dirty flag to false.
            _positionUpdated = directionalArrowPressed;
            return directionalArrowPressed;
        }

        /// <summary>
        /// Tests square zones of half-width ButtonsRadius around the button centers from the last
        /// DrawButtons. OK is tested first, and before any Draw both centers are (0,0).
        /// </summary>
        MarkerMoverAction OkOrCancelledPressed(SKPoint point)
        {
            var xOffset = _okButtonCenter.X - point.X;
            var yOffset = _okButtonCenter.Y - point.Y;
            if ((Math.Abs(xOffset) <= ButtonsRadius) &&
                (Math.Abs(yOffset) <= ButtonsRadius))
            {
                return MarkerMoverAction.Ok;
            }
            xOffset = _cancelButtonCenter.X - point.X;
            yOffset = _cancelButtonCenter.Y - point.Y;
            if ((Math.Abs(xOffset) <= ButtonsRadius) &&
                (Math.Abs(yOffset) <= ButtonsRadius))
            {
                return MarkerMoverAction.Cancel;
            }

            return MarkerMoverAction.None;
        }

        /// <summary>
        /// Arrow hits take precedence over the OK and Cancel buttons.
        /// </summary>
        public MarkerMoverAction EvaluateShortPressAction(ShortPressAction shortPressAction, bool allowVerticalMovement = true, bool allowHorizontalMovement = true)
        {
            var point = new SKPoint((float)shortPressAction.StartXPosOfUserAction, (float)shortPressAction.StartYPosOfUserAction);
            if (DirectionalArrowPressed(point, allowVerticalMovement, allowHorizontalMovement))
            {
                return MarkerMoverAction.Direction;
            }

            return OkOrCancelledPressed(point);
        }

        /// <summary>
        /// A locked axis is enforced by overwriting its stop coordinate on the caller's MoveAction
        /// object.
        /// </summary>
        public void EvaluateMoveAction(MoveAction moveAction, out bool newPositionSet, bool allowVerticalMovement = true, bool allowHorizontalMovement = true)
        {
            if (!allowVerticalMovement)
            {
                moveAction.StopYPosOfUserAction = moveAction.StartYPosOfUserAction;
            }
            if (!allowHorizontalMovement)
            {
                moveAction.StopXPosOfUserAction = moveAction.StartXPosOfUserAction;
            }
            var point = new SKPoint((float)moveAction.StartXPosOfUserAction, (float)moveAction.StartYPosOfUserAction);
            var stopPoint = new SKPoint((float)moveAction.StopXPosOfUserAction, (float)moveAction.StopYPosOfUserAction);
            // The drag must start inside the collision box. The offsets keep the grab point fixed
            // relative to the marker: with Location (100,200), start (110,190) and stop (150,250),
            // the new position is (140,260).
            newPositionSet = EncapsulatesPoint(point, out var startPointXOffset, out var startPointYOffset);
            if (newPositionSet)
            {
                var newXPosition = startPointXOffset + stopPoint.X;
                var newYPosition = startPointYOffset + stopPoint.Y;
                if (!allowVerticalMovement)
                {
                    newYPosition = Location.Y;
                }
                if (!allowHorizontalMovement)
                {
                    newXPosition = Location.X;
                }

                // Before the first Draw no bounds are known, so any position is accepted.
                if (!_canvasClipBounds.HasValue)
                {
                    Location = new SKPoint(newXPosition, newYPosition);
                }
                else if ((newXPosition <= _canvasClipBounds.Value.Width) && (newXPosition >= 0) &&
                    (newYPosition <= _canvasClipBounds.Value.Height) && (newYPosition >= minY))
                {
                    Location = new SKPoint(newXPosition, newYPosition);
                }

                _positionUpdated = true;
            }
        }

        /// <summary>
        /// Rounds the marker to the nearest whole trace and sample and converts back to screen
        /// coordinates.
        /// </summary>
        public void SnapToTraceSample()
        {
            var currentSampleStep = ConvertXYToTraceSampleFunc(Location.X, Location.Y);
            Location = ConvertTraceSampleToXYFunc((float)Math.Round(currentSampleStep.X), (float)Math.Round(currentSampleStep.Y));
            _positionUpdated = true;
        }

        public void Draw(SKCanvas gpuCanvas, float normalizedGain, bool allowVerticalMovement = true, bool allowHorizontalMovement = true)
        {
            if (!_canvasClipBounds.HasValue)
            {
                // Bounds are captured only once, so a later canvas resize does not change the drag
                // limits or button placement.
                _canvasClipBounds = gpuCanvas.DeviceClipBounds;
            }
            // Records the picture again only when the marker moved, the gain changed, or no
            // picture exists yet.
            if (_positionUpdated || (normalizedGain != _previousGain) || (_picureToDraw == null))
            {
                using (var skPictureRecorder = new SKPictureRecorder())
                {
                    using (var pictureCanvas = skPictureRecorder.BeginRecording(gpuCanvas.LocalClipBounds))
                    {
                        // Gray = 68 − round(68 × gain): gain 0 gives 68, gain 0.5 gives 34, gain 1
                        // gives black.
                        var backdropGrayLevel = (byte)(_backdropColorRGBComponentsValue - (Convert.ToByte(_backdropColorRGBComponentsValue * normalizedGain)));
                        // Only red, green and blue change, so the backdrop keeps its alpha of 125.
                        _backdropPaint.Color = _backdropPaint.Color.WithRed(backdropGrayLevel).WithGreen(backdropGrayLevel).WithBlue(backdropGrayLevel);
                        _buttonsBackdropPaint.Color = _backdropPaint.Color;

                        pictureCanvas.DrawPath(CreateDonut(), _backdropPaint);
                        pictureCanvas.DrawPoints(SKPointMode.Lines, CreateCrossHair(), _crossHairPaint);
                        pictureCanvas.DrawPath(CreateArrows(allowVerticalMovement, allowHorizontalMovement), _arrowsPaint);
                        // Besides drawing, DrawButtons updates the button centers that
                        // OkOrCancelledPressed tests, so hit tests follow the last recorded
                        // layout.
                        DrawButtons(pictureCanvas);
                        _picureToDraw = skPictureRecorder.EndRecording();
                    }
                }
            }
            // Cleared on every Draw, even when the cached picture was reused.
            _positionUpdated = false;
            _previousGain = normalizedGain;
            gpuCanvas.DrawPicture(_picureToDraw);
        }

        SKPath CreateDonut()
        {
            // A marker above the top edge is pulled to Y = 0; this goes through the setter and
            // marks it dirty.
            if (Location.Y < 0)
            {
                Location = new SKPoint(Location.X, 0);
            }
            // Circle of radius Radius/1.4 stroked at width Radius/2. At density 1 the ring covers
            // about 37 to 77 px from the center, roughly the arrow hit band of 40 to 80 px.
            var Rect = new SKRect(
                Location.X - (Radius / 1.4f),
                Location.Y - (Radius / 1.4f),
                Location.X + (Radius / 1.4f),
                Location.Y + (Radius / 1.4f));
            var skPath = new SKPath();
            skPath.MoveTo(Location.X, Location.Y);
            skPath.AddArc(Rect, 0, 360);
            return skPath;
        }

        SKPath CreateArrows(bool allowVerticalMovement = true, bool allowHorizontalMovement = true)
        {
            var lineCoords = new SKPath();
            // x is the tip distance, y the distance of the arrow wings and z the wing half-width;
            // at density 1 the tips sit at 70 px, the wings at 55 px and ±20 px.
            var x = Radius - (10 * _displayDensity);
            var y = Radius - (25 * _displayDensity);
            var z = 20 * _displayDensity;

            if (allowHorizontalMovement)
            {
                lineCoords.MoveTo(new SKPoint(Location.X - y, Location.Y + z));
                lineCoords.LineTo(new SKPoint(Location.X - x, Location.Y));
                lineCoords.LineTo(new SKPoint(Location.X - y, Location.Y - z));

                lineCoords.MoveTo(new SKPoint(Location.X + y, Location.Y + z));
                lineCoords.LineTo(new SKPoint(Location.X + x, Location.Y));
                lineCoords.LineTo(new SKPoint(Location.X + y, Location.Y - z));
            }

            if (allowVerticalMovement)
            {
                lineCoords.MoveTo(new SKPoint(Location.X - z, Location.Y - y));
                lineCoords.LineTo(new SKPoint(Location.X, Location.Y - x));
                lineCoords.LineTo(new SKPoint(Location.X + z, Location.Y - y));

                lineCoords.MoveTo(new SKPoint(Location.X - z, Location.Y + y));
                lineCoords.LineTo(new SKPoint(Location.X, Location.Y + x));
                lineCoords.LineTo(new SKPoint(Location.X + z, Location.Y + y));
            }

            return lineCoords;
        }

        /// <summary>
        /// Two 20-unit segments through the center; SKPointMode.Lines draws each pair of points as
        /// one line.
        /// </summary>
        SKPoint[] CreateCrossHair() => new[]
        {
            new SKPoint(Location.X, Location.Y - 10 * _displayDensity),
            new SKPoint(Location.X, Location.Y + 10 * _displayDensity),
            new SKPoint(Location.X - 10 * _displayDensity, Location.Y),
            new SKPoint(Location.X + 10 * _displayDensity, Location.Y),
        };


        /// <summary>
        /// Places the buttons according to which canvas edges the collision box crosses. Both top
        /// and bottom crossed puts them beside the marker, bottom and right puts them up-left, and
        /// right alone down-left. Bottom within 20 units puts them up-right, and otherwise they go
        /// down-right.
        /// </summary>
        void DrawButtons(SKCanvas canvas)
        {
            var horizontalPositionSetting = false;
            // The canvas is shorter than the box, so the buttons go beside the marker, on the left
            // if the right edge is crossed.
            if (((Location.Y + CollisionBoxSize) > _canvasClipBounds.Value.Height) &&
                ((Location.Y - CollisionBoxSize) <= 0))
            {
                if ((Location.X + CollisionBoxSize) > _canvasClipBounds.Value.Width)
                {
                    _okButtonCenter = new SKPoint(Location.X - (Radius + (ButtonsRadius * 2.5f)), Location.Y);
                    horizontalPositionSetting = true;
                }
                else
                {
                    _okButtonCenter = new SKPoint(Location.X + (Radius + (ButtonsRadius * 2.5f)), Location.Y);
                }
            }
            else if (((Location.Y + CollisionBoxSize) > _canvasClipBounds.Value.Height) &&
                ((Location.X + CollisionBoxSize) > _canvasClipBounds.Value.Width))
            {
                _okButtonCenter = new SKPoint(Location.X - Radius, Location.Y - Radius);
                horizontalPositionSetting = true;
            }
            else if ((Location.X + CollisionBoxSize) > _canvasClipBounds.Value.Width)
            {
                _okButtonCenter = new SKPoint(Location.X - Radius, Location.Y + Radius);
                horizontalPositionSetting = true;
            }
            else
            {
                // This puts the buttons above the marker when they would be too close to the
                // bottom.
                if (((Location.X - CollisionBoxSize) < _canvasClipBounds.Value.Width) &&
                    (((Location.Y + CollisionBoxSize) + (20 * _displayDensity)) > _canvasClipBounds.Value.Height))
                {
                    _okButtonCenter = new SKPoint(Location.X + Radius, Location.Y - Radius);
                }
                else
                {
                    _okButtonCenter = new SKPoint(Location.X + Radius, Location.Y + Radius);
                }
            }

            // When the buttons lie on the left, Cancel takes the computed spot and OK moves a
            // further 2.5 button radii left, so OK always ends up left of Cancel.
            if (horizontalPositionSetting)
            {
                _cancelButtonCenter = _okButtonCenter;
                _okButtonCenter = new SKPoint(_okButtonCenter.X - (ButtonsRadius * 2.5f), _okButtonCenter.Y);
            }
            else
            {
                // Centers 2.5 × 20 = 50 units apart with radius 20 leave a 10-unit gap between the
                // buttons.
                _cancelButtonCenter = new SKPoint(_okButtonCenter.X + (ButtonsRadius * 2.5f), _okButtonCenter.Y);
            }

            // The check mark runs from 8 units left of the center, down 8 units, then up to 12
            // units right and 8 units up.
            var okButtonXYCheckDistance = 8 * _displayDensity;
            var okButtonXCheckDistance = 12 * _displayDensity;

            canvas.DrawCircle(_okButtonCenter, ButtonsRadius, _buttonsBackdropPaint);
            var okCheckMarkPath = new SKPath();
            okCheckMarkPath.MoveTo(_okButtonCenter.X - okButtonXYCheckDistance, _okButtonCenter.Y);
            okCheckMarkPath.LineTo(_okButtonCenter.X, _okButtonCenter.Y + okButtonXYCheckDistance);
            okCheckMarkPath.LineTo(_okButtonCenter.X + okButtonXCheckDistance, _okButtonCenter.Y - okButtonXYCheckDistance);
            canvas.DrawPath(okCheckMarkPath, _buttonOkPaint);

            // The cross is two diagonals reaching 8 units from the center in each direction.
            var cancelButtonCross = 8 * _displayDensity;
            canvas.DrawCircle(_cancelButtonCenter, ButtonsRadius, _buttonsBackdropPaint);
            var cancelCrossMarkPath = new SKPath();
            cancelCrossMarkPath.MoveTo(_cancelButtonCenter.X - cancelButtonCross, _cancelButtonCenter.Y - cancelButtonCross);
            cancelCrossMarkPath.LineTo(_cancelButtonCenter.X + cancelButtonCross, _cancelButtonCenter.Y + cancelButtonCross);
            cancelCrossMarkPath.MoveTo(_cancelButtonCenter.X - cancelButtonCross, _cancelButtonCenter.Y + cancelButtonCross);
            cancelCrossMarkPath.LineTo(_cancelButtonCenter.X + cancelButtonCross, _cancelButtonCenter.Y - cancelButtonCross);
            canvas.DrawPath(cancelCrossMarkPath, _buttonCancelPaint);
        }

        #endregion
    }
}
