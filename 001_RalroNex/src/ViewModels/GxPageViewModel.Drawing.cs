/*
 * Draws each frame of the scan view and keeps the axes, cursor, markers and gain settings in step
 * with it. DrawOnCanvas, reached from RefreshCanvas on each GL paint, has _bitmapService paint the
 * trace image. It then layers the wheel cursor line, the combined object and surface marker list,
 * the selection and move indicators and the hyperbola fitter on top, and recomputes the axis
 * ranges for the current zoom and pan. Marker positions go from trace and sample to canvas pixels
 * through _bitmapService, whose canvas size is set on the first frame. The antenna and measurement
 * callbacks update fields that the next frame reads, and the gain and contrast setters map
 * normalised slider values onto _bitmapService before asking for a redraw.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Reflection;
using System.IO;
using Xamarin.Essentials;
using Xamarin.Forms;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Http;
using Newtonsoft.Json;
using Acr.UserDialogs;
using System.Text.Json;
using RalroNex.ViewModels.Utils;
using Rg.Plugins.Popup.Services;
using RalroNex.Services;
using RalroNex.Services.Messages;
using RalroNex.Utils;
using RalroNex.ViewModels.Interfaces;
using RalroNex.Resx;
using RalroNex.Models;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using RalroNex.Models.Enums;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using Application = Xamarin.Forms.Application;
using static Xamarin.Essentials.Permissions;
using Trace = RalroNex.Models.Trace;

namespace RalroNex.ViewModels
{
    public partial class GxPageViewModel : BaseViewModel, IGxPageViewModel
    {
        /// <summary>
        /// Draws a surface marker as a pin hanging from the top edge of the canvas. Only the
        /// marker's X comes from its trace; the sample-derived Y is ignored, and all vertical
        /// positions are measured down from y = 0.
        /// </summary>
        private void DrawSurfaceMarker(SKCanvas localCanvas, Marker surfaceMarker)
        {
            // Only scaledPoint.X is used below; the shape's height comes from surfaceMarkerSize
            // alone.
            SKPoint scaledPoint = _bitmapService.ConvertToCanvasSurfaceXY(surfaceMarker.Trace, surfaceMarker.Sample);
            // Half of a 15 px marker, so the default half-size is 7.5 px; a selected marker
            // doubles it to 15 px, scaling the pin, number badge and icon offsets together.
            float originalSurfaceMarkerSize = 15 / 2.0f;
            float surfaceMarkerSize = originalSurfaceMarkerSize;

            if (SelectedMarkerId == surfaceMarker.Id)
            {
                surfaceMarkerSize *= 2;
            }
            // The annotated pin is used when either the flag is set or files exist, so a marker
            // with files but no flag still gets the circle and icon.
            if (surfaceMarker.HasAnnotation || surfaceMarker.AnnotationFiles.Length > 0)
            {
                DrawSurfaceMarkerNumber(localCanvas, surfaceMarkerSize, scaledPoint, surfaceMarker);

                // First pass is the outline. The second MoveTo leaves the two legs unjoined, and
                // the final LineTo runs from the circle's end back to the apex. With size 7.5 the
                // apex sits at (x, 0), the legs end 13.5 px either side at y = 22.5, and the
                // circle is centred at y = 30 with radius 15.
                var PathWithAnnotation = new SKPath();// This Type of Marker has annotations
                PathWithAnnotation.MoveTo(scaledPoint.X, 0);
                PathWithAnnotation.LineTo(scaledPoint.X + surfaceMarkerSize * 1.8f, surfaceMarkerSize * 3);  //points to move to
                PathWithAnnotation.MoveTo(scaledPoint.X, 0);
                PathWithAnnotation.LineTo(scaledPoint.X - (surfaceMarkerSize * 1.8f), surfaceMarkerSize * 3);
                PathWithAnnotation.AddCircle(scaledPoint.X, surfaceMarkerSize * 4, surfaceMarkerSize * 2, SKPathDirection.Clockwise);
                PathWithAnnotation.LineTo(scaledPoint.X, 0);
                localCanvas.DrawPath(PathWithAnnotation, Paints.SurfaceMarkerWithAnnotationOutliningPaint);

                // Second pass is a closed triangle plus the same circle, drawn with the fill paint
                // over the outline from the first pass.
                PathWithAnnotation = new SKPath();// This Type of Marker has annotations   
                PathWithAnnotation.MoveTo(scaledPoint.X, 0);
                PathWithAnnotation.LineTo(scaledPoint.X + surfaceMarkerSize * 1.8f, surfaceMarkerSize * 3);  //points to move to
                PathWithAnnotation.LineTo(scaledPoint.X - (surfaceMarkerSize * 1.8f), surfaceMarkerSize * 3);
                PathWithAnnotation.AddCircle(scaledPoint.X, surfaceMarkerSize * 4, surfaceMarkerSize * 2, SKPathDirection.Clockwise);

                PathWithAnnotation.LineTo(scaledPoint.X,0);
                localCanvas.DrawPath(PathWithAnnotation, Paints.SurfaceMarkerWithAnnotation);
            }
            else
            {
                // Plain pin with no circle: the apex at the top and the base 3 × size down, with a
                // width of 3.6 × size.
                var PathWithOutAnnotation = new SKPath();
                PathWithOutAnnotation.MoveTo(scaledPoint.X, 0);
                PathWithOutAnnotation.LineTo(scaledPoint.X + surfaceMarkerSize * 1.8f, surfaceMarkerSize * 3);
                PathWithOutAnnotation.LineTo(scaledPoint.X - (surfaceMarkerSize * 1.8f), surfaceMarkerSize * 3);
                localCanvas.DrawPath(PathWithOutAnnotation, Paints.SurfaceMarkerPaint);
            } 

            // The icon depends only on the first annotation file's type, compared against the enum
            // member names as strings; any type not listed falls back to the generic bitmap.
            if(surfaceMarker.AnnotationFiles.Length >0)
            {
                if(surfaceMarker.AnnotationFiles[0].Filetype == AnnotationFileType.PHOTO.ToString())
                    PaintSurfaceMarkerIcon(surfaceMarker, scaledPoint, localCanvas, _photosbitmap, surfaceMarkerSize);
                else if (surfaceMarker.AnnotationFiles[0].Filetype == AnnotationFileType.SCREENSHOT.ToString())
                    PaintSurfaceMarkerIcon(surfaceMarker, scaledPoint, localCanvas, _screenshotbitmap, surfaceMarkerSize);
                else if (surfaceMarker.AnnotationFiles[0].Filetype == AnnotationFileType.AUDIO.ToString())
                    PaintSurfaceMarkerIcon(surfaceMarker, scaledPoint, localCanvas, _audiobitmap, surfaceMarkerSize);
                else if (surfaceMarker.AnnotationFiles[0].Filetype == AnnotationFileType.VIDEO.ToString())
                    PaintSurfaceMarkerIcon(surfaceMarker, scaledPoint, localCanvas, _videobitmap, surfaceMarkerSize);
                else if (surfaceMarker.AnnotationFiles[0].Filetype == AnnotationFileType.NOTE.ToString())
                    PaintSurfaceMarkerIcon(surfaceMarker, scaledPoint, localCanvas, _notesbitmap, surfaceMarkerSize);
                else
                    PaintSurfaceMarkerIcon(surfaceMarker, scaledPoint, localCanvas, _otherbitmap, surfaceMarkerSize);
            }
        }
        /// <summary>
        /// Draws a count badge to the right of an annotated surface pin. Its X is 2.2 × size from
        /// the pin, and the text baseline sits at y = 2 × size.
        /// </summary>
        private void DrawSurfaceMarkerNumber(SKCanvas localCanvas, float surfaceMarkerSize, SKPoint scaledPoint, Marker surfaceMarker)
        {
            float surfaceMarkerXPos = scaledPoint.X + (surfaceMarkerSize * 2.2f);
            float surfaceMarkerYPos = surfaceMarkerSize * 2;
            var numberOfAnnotationFiles = surfaceMarker.AnnotationFiles.Length;
            // A single file shows no badge, so the count appears only from two files up.
            if(numberOfAnnotationFiles > 1)//only draw the number if there are multiple annotations 
            {
                //Draw Background
                var numberSquare = new SKPath();
                // The rectangle runs from size + 9 px left of the text centre to size px right,
                // and from size + 2 px above the baseline to 0.4 × size below. The lower offset is
                // truncated to an int, so it is 3 px at size 7.5.
                numberSquare.MoveTo(surfaceMarkerXPos - surfaceMarkerSize - 9.0f, surfaceMarkerYPos - surfaceMarkerSize - 2f);  //points to move to
                numberSquare.LineTo(surfaceMarkerXPos - surfaceMarkerSize - 9.0f, surfaceMarkerYPos + (int)(surfaceMarkerSize * 0.40));
                numberSquare.LineTo(surfaceMarkerXPos + surfaceMarkerSize, surfaceMarkerYPos + (int)(surfaceMarkerSize * 0.40));
                numberSquare.LineTo(surfaceMarkerXPos + surfaceMarkerSize, surfaceMarkerYPos - surfaceMarkerSize - 2f);
                localCanvas.DrawPath(numberSquare, Paints.SurfaceMarkerNumberBackground);

                //Draw the Number
                var textPaint = new SKPaint
                {
                    Color = SKColors.White,
                    TextSize = surfaceMarkerSize * 1.3f,
                    TextAlign = SKTextAlign.Center,
                    IsAntialias = true,
                    Style = SKPaintStyle.StrokeAndFill,
                    StrokeWidth = 1
                };
                // The text is centre-aligned, so the X given is the middle of the number.
                localCanvas.DrawText(numberOfAnnotationFiles.ToString(), surfaceMarkerXPos, surfaceMarkerYPos, textPaint);
            }
        }

        /// <summary>
        /// Draws the file-type icon inside the pin's circle. A selected marker gets the bitmap at
        /// its own size; any other gets a 25 × 25 copy.
        /// </summary>
        private void PaintSurfaceMarkerIcon(Marker surfaceMarker, SKPoint scaledPoint, SKCanvas localCanvas, SKBitmap bitmap, float surfaceMarkerSize)
        {
            var paint = new SKPaint
            {
                Color = SKColors.Black,
                TextSize = surfaceMarkerSize,
                TextAlign = SKTextAlign.Center,
                IsAntialias = true,
                Style = SKPaintStyle.StrokeAndFill,
                StrokeWidth = 1
            };
            //scaling the marker icons doesn't look good for some reason, so if it isn't the selected marker, we use the smaller icons
            if (SelectedMarkerId == surfaceMarker.Id)
            {
                // The fixed offsets do not scale with surfaceMarkerSize, so they assume the
                // selected pin's doubled size.
                localCanvas.DrawBitmap(bitmap, scaledPoint.X - 24, 33+2, paint);
            }
            else
            {
                // A new 25 × 25 bitmap is allocated and resampled on every frame for each
                // unselected annotated marker. Placed at X − 12 and y = 18, it spans 18 to 43,
                // which lines up with the 15 to 45 circle of an unselected pin.
                var scaledBitmap = new SKBitmap(25, 25, false);
                bitmap.ScalePixels(scaledBitmap, SKFilterQuality.Medium);
                localCanvas.DrawBitmap(scaledBitmap, scaledPoint.X - 12, 16+2, paint);
            }
        }

        /// <summary>
        /// Loads the six icon bitmaps from embedded resources. This must run before any annotated
        /// surface marker is painted, since PaintSurfaceMarkerIcon reads these fields.
        /// </summary>
        private void SetupBitmaps()
        {
            // Resource names must match the embedded resources' logical names exactly;
            // GetManifestResourceStream returns null for a name it cannot find.
            var resourceID = "RalroNex.Media.notes.png";
            Assembly assembly = GetType().GetTypeInfo().Assembly;
            using (Stream stream = assembly.GetManifestResourceStream(resourceID))
                _notesbitmap = SKBitmap.Decode(stream);

            resourceID = "RalroNex.Media.photo.png";
            using (Stream stream = assembly.GetManifestResourceStream(resourceID))
                _photosbitmap = SKBitmap.Decode(stream);

            resourceID = "RalroNex.Media.screenshot.png";
            using (Stream stream = assembly.GetManifestResourceStream(resourceID))
                _screenshotbitmap = SKBitmap.Decode(stream);

            resourceID = "RalroNex.Media.audio.png";
            using (Stream stream = assembly.GetManifestResourceStream(resourceID))
                _audiobitmap = SKBitmap.Decode(stream);

            resourceID = "RalroNex.Media.video.png";
            using (Stream stream = assembly.GetManifestResourceStream(resourceID))
                _videobitmap = SKBitmap.Decode(stream);


            resourceID = "RalroNex.Media.other.png";
            using (Stream stream = assembly.GetManifestResourceStream(resourceID))
                _otherbitmap = SKBitmap.Decode(stream);
        }
        /// <summary>
        /// Draws all markers in _combinedMarkerBufferList. Object and other markers are recorded
        /// into an SKPicture that is played back after the loop. AI and surface markers are drawn
        /// straight onto gpuCanvas during the loop, so the recorded markers end up painted over
        /// them.
        /// </summary>
        private void DrawMarkers(SKCanvas gpuCanvas)
        {
            SKPaint paint;
            // The recording bounds are the canvas's current clip rectangle, so nothing drawn
            // outside the visible area is kept in the picture.
            using (var recorder = new SKPictureRecorder())//create an SKPicture that we can use to save our marker export info on every frame
            using (SKCanvas pictureCanvas = recorder.BeginRecording(gpuCanvas.LocalClipBounds))
            {
                //render each marker 
                foreach (Marker marker in _combinedMarkerBufferList)
                {
                    SKPoint scaledPoint = _bitmapService.ConvertToCanvasSurfaceXY(marker.Trace, marker.Sample);
                    float displayDensity = this.DisplayDensity;
                    // If the colour string does not parse, colorInfo keeps its default value and
                    // the marker is stroked with it.
                    SKColor.TryParse(marker.Color, out SKColor colorInfo);
                    var markerPaint = new SKPaint
                    {
                        TextSize = 25,
                        FakeBoldText = true,
                        Color = colorInfo,
                        StrokeWidth = 2 * displayDensity,
                        Style = SKPaintStyle.Stroke,
                        StrokeCap = SKStrokeCap.Square
                    };
                    // Half-width in pixels scaled by display density; for example, Size 20 at
                    // density 2.5 gives 25, so a square marker is 50 px across.
                    float markerSizeDPIAdjusted = (marker.Size / 2) * displayDensity;


                    //Draw user Program markers
                    if (marker.MarkerOrigin == MarkerOriginType.MARKERFILE_USER_OBJECT.ToString())
                    {
                        MarkerShapeType mst;
                        // An unknown shape name falls back to a triangle. MarkerShape is then
                        // rewritten to the fallback, so the error is logged only on the first
                        // frame for that marker.
                        if(!Enum.TryParse(marker.MarkerShape, out mst))
                        {
                            mst = MarkerShapeType.TRIANGLE;
                            ActorSystem.Log(SEVERITY.Error, "DrawMarkers: Unexpected markerShape: " + marker.MarkerShape + ", set to default " + mst.ToString());
                            marker.MarkerShape = mst.ToString();
                        }
                       
                        // Unlike surface pins, user object markers show the count badge for a
                        // single file too.
                        if(marker.AnnotationFiles.Length > 0)
                        {
                            DrawMarkerNumber(pictureCanvas, marker, scaledPoint, markerSizeDPIAdjusted);
                        }

                        //draw the marker
                        switch(mst)
                        {
                            // DrawRect takes a left, top, width and height, so the square is
                            // centred on the marker point.
                            case MarkerShapeType.SQUARE:
                                pictureCanvas.DrawRect(scaledPoint.X - markerSizeDPIAdjusted, scaledPoint.Y - markerSizeDPIAdjusted, markerSizeDPIAdjusted*2, markerSizeDPIAdjusted*2, markerPaint);
                                break;
                            case MarkerShapeType.CIRCLE:
                                // CIRCLE and DISK differ only in paint style; the style is set on
                                // each use because markerPaint is built afresh for every marker.
                                markerPaint.Style = SKPaintStyle.Stroke;
                                pictureCanvas.DrawCircle(scaledPoint, markerSizeDPIAdjusted, markerPaint);
                                break;
                            case MarkerShapeType.DISK:
                                markerPaint.Style = SKPaintStyle.StrokeAndFill;
                                pictureCanvas.DrawCircle(scaledPoint, markerSizeDPIAdjusted, markerPaint);
                                break;
                            case MarkerShapeType.PLUS:
                                // SKPointMode.Lines pairs the points, giving one vertical and one
                                // horizontal segment through the centre.
                                var points = new[]
                                {
                                    new SKPoint(scaledPoint.X, scaledPoint.Y + markerSizeDPIAdjusted),
                                    new SKPoint(scaledPoint.X, scaledPoint.Y - markerSizeDPIAdjusted),
                                    new SKPoint(scaledPoint.X + markerSizeDPIAdjusted, scaledPoint.Y),
                                    new SKPoint(scaledPoint.X - markerSizeDPIAdjusted, scaledPoint.Y)
                                };
                                pictureCanvas.DrawPoints(SKPointMode.Lines, points, markerPaint);
                                break;
                            case MarkerShapeType.TRIANGLE:
                            default:
                                // The six points make three pairs for Lines mode: the base, the
                                // right corner up to the apex, and the apex down to the left
                                // corner. This yields an upward-pointing triangle whose base lies
                                // half-width below the point.
                                var triPoints = new[]
                                {
                                    new SKPoint(scaledPoint.X - markerSizeDPIAdjusted, scaledPoint.Y + markerSizeDPIAdjusted),
                                    new SKPoint(scaledPoint.X + markerSizeDPIAdjusted, scaledPoint.Y + markerSizeDPIAdjusted),
                                    new SKPoint(scaledPoint.X + markerSizeDPIAdjusted, scaledPoint.Y + markerSizeDPIAdjusted),
                                    new SKPoint(scaledPoint.X, scaledPoint.Y - markerSizeDPIAdjusted),
                                    new SKPoint(scaledPoint.X, scaledPoint.Y - markerSizeDPIAdjusted),
                                    new SKPoint(scaledPoint.X - markerSizeDPIAdjusted, scaledPoint.Y + markerSizeDPIAdjusted)
                                };
                                // Round caps fill the gaps where the three separate segments meet
                                // at the corners.
                                markerPaint.StrokeCap = SKStrokeCap.Round;
                                pictureCanvas.DrawPoints(SKPointMode.Lines, triPoints, markerPaint);
                                break;
                        }
                    }

                    //Draw AI Markers
                    else if (marker.MarkerOrigin == MarkerOriginType.AI.ToString())
                    {
                        // Drawn on gpuCanvas, so AI markers are not part of _markersPicture.
                        DrawAiMarker(gpuCanvas, marker, markerSizeDPIAdjusted);
                    }


                    //Draw Surface Markers
                    //used bitsize.svg for getting formatting to draw the marker
                    //for drawing text https://learn.microsoft.com/en-us/xamarin/xamarin-forms/user-interface/graphics/skiasharp/effects/text
                    else if (marker.MarkerOrigin == MarkerOriginType.SURFACE.ToString())
                    {
                        // Surface markers likewise go straight to gpuCanvas and stay out of the
                        // recorded picture.
                        DrawSurfaceMarker(gpuCanvas, marker);
                    }
                    else
                    {
                        // Any other origin gets a fixed-size pin that ignores density and marker
                        // size: apex at the top edge, base 30 px down and 30 px wide.
                        paint = Paints.SurfaceMarkerTextPaint;
                        var PathWithOutAnnotation = new SKPath();
                        PathWithOutAnnotation.MoveTo(scaledPoint.X, 0);
                        PathWithOutAnnotation.LineTo(scaledPoint.X + 15, 30);  //points to move to
                        PathWithOutAnnotation.LineTo(scaledPoint.X - 15, 30);
                        PathWithOutAnnotation.LineTo(scaledPoint.X, 0);
                        pictureCanvas.DrawPath(PathWithOutAnnotation, Paints.SurfaceMarkerPaint);

                        // In operations mode the marker id is printed below the pin at y = 60.
                        if (this.OperationsMode)
                        {
                            var textX = scaledPoint.X - 15;
                            var textY = 30*2;
                            var text = marker.Id;
                            pictureCanvas.DrawText(text, textX, textY, paint);
                        }
                    }

                }
                // The picture is kept in _markersPicture after the recorder is disposed, replacing
                // the previous frame's picture.
                _markersPicture = recorder.EndRecording();
            }
            gpuCanvas.DrawPicture(_markersPicture);

        }

        /// <summary>
        /// Draws a fixed 22 × 17 px badge whose text is centred 1.5 half-widths to the right of the
        /// marker, on the marker's Y. The box extends 15 px above and 2 px below the text baseline.
        /// </summary>
        private void DrawMarkerNumber(SKCanvas pictureCanvas, Marker marker, SKPoint scaledPoint, float markerSizeDPIAdjusted)
        {
            float markerXPos = scaledPoint.X + markerSizeDPIAdjusted * 1.5f;
            float markerYPos = scaledPoint.Y;
            var numberSquare = new SKPath();
            numberSquare.MoveTo(markerXPos - 15, markerYPos - 15);  //points to move to
            numberSquare.LineTo(markerXPos - 15, markerYPos + 2);
            numberSquare.LineTo(markerXPos + 7, markerYPos + 2);
            numberSquare.LineTo(markerXPos + 7, markerYPos - 15);
            pictureCanvas.DrawPath(numberSquare, Paints.SurfaceMarkerNumberBackground);

            var textPaint = new SKPaint
            {
                Color = SKColors.White,
                TextSize = markerSizeDPIAdjusted*1.2f,
                TextAlign = SKTextAlign.Center,
                IsAntialias = true,
                Style = SKPaintStyle.StrokeAndFill,
                StrokeWidth = 1
            };
            var num = marker.AnnotationFiles.Length.ToString();
            pictureCanvas.DrawText(num, markerXPos, markerYPos, textPaint);
        }


        /// <summary>
        /// Entry point for the GL view's paint event. It draws on the surface's canvas and logs any
        /// exception so a failed frame does not escape into the view.
        /// </summary>
        public void RefreshCanvas(SKPaintGLSurfaceEventArgs e)
        {
            SKCanvas gpuCanvas = e.Surface.Canvas;
            try
            {
                DrawOnCanvas(gpuCanvas);
            }
            catch (Exception exc)
            {
                ActorSystem.Log(SEVERITY.Error, "RefreshCanvas: Unexpected exception: " + exc.ToString());
            }
        }

        /// <summary>
        /// Maps a sample number onto fullDepth spread over the samples below ZeroLevel. For
        /// example, fullDepth 5 with 512 samples and ZeroLevel 12 gives 0.01 per sample, so sample
        /// 100 maps to 1.0.
        /// </summary>
        private double GetScalePosition(double fullDepth, int sampleNr)
        {
            var numberSamples = (uint)_projectService.CurrentProfile.Samples;
            // The result is not offset by ZeroLevel, so sample 0 maps to 0 rather than to a
            // negative value above the zero level.
            var scaleValue = fullDepth / (numberSamples - ZeroLevel);
            return (sampleNr * scaleValue);
        }

        /// <summary>
        /// Draws one complete frame. The order matters: the bitmap comes first, then the cursor,
        /// markers and overlays on top, and the axis update last so it sees this frame's canvas
        /// size.
        /// </summary>
        public void DrawOnCanvas(SKCanvas canvas)
        {

            try
            {
                // On the first frame the stored height is still 0, so the bitmap service gets the
                // real canvas size and a reset pan before any coordinate conversion runs.
                if (_canvasSurfaceHeight == 0)
                {
                    _bitmapService.SetCanvasSize(canvas.LocalClipBounds.Width, canvas.LocalClipBounds.Height);
                    _bitmapService.ResetPan();
                }
                // The size is stored on every frame; UpdateAxisAfterZoomPan and CalculateDepth
                // read it to find the bottom-right corner.
                _canvasSurfaceWidth = canvas.LocalClipBounds.Width;
                _canvasSurfaceHeight = canvas.LocalClipBounds.Height;
                _bitmapService.DrawBitmap(canvas);

                //Cursor line is the wheel marker
                bool drawCusorLine = Measuring && Service.TrigType == TRIGTYPE.Wheel;
                // The cursor line is turned back on once its scheduled reappearance time has
                // passed. This does not happen while a sync is running or when no time was ever
                // set.
                if(!Globals.ShowCursorLine && Globals.ShowCursorLineAgain > new DateTime(0) && DateTime.UtcNow > Globals.ShowCursorLineAgain && !Globals.SyncProcess)
                {
                    Globals.ShowCursorLine = true;
                }

                // The wheel cursor is drawn only while measuring with wheel triggering, as a
                // full-height vertical line at the current wheel trace.
                if (Globals.ShowCursorLine && drawCusorLine)
                {
                    SKPoint triggerMarkerPixelXY = _bitmapService.ConvertToCanvasSurfaceXY(_wheelTracePos, 0f);
                    canvas.DrawLine(triggerMarkerPixelXY.X, 0, triggerMarkerPixelXY.X, canvas.LocalClipBounds.Height, Paints.CursorPaint);
                }
                else if (!Globals.ShowCursorLine)
                {
                    // While the cursor is hidden, every frame schedules another redraw about a
                    // second later. Frames keep coming until the check above turns the cursor back
                    // on.
                    Task.Run(async () => {
                        await Task.Delay(1000);
                        this.RefreshCanvasAfterUserInteraction();
                    }
                    );
                }

                // Rebuilt on every frame with object markers before surface markers, so surface
                // pins are drawn after object markers in the loop.
                _combinedMarkerBufferList = _objectMarkerBufferList.Concat(_surfaceMarkerBufferList).ToList();

                //Draw markers
                if (_combinedMarkerBufferList.Any())
                {
                    DrawMarkers(canvas);
                }

                //Marker move
                if (_selectedMarker != null && MarkerMenuSlideOutVisible)
                {
                    // Position of the marker being moved, in time (ns) or depth depending on the
                    // vertical scale setting.
                    var markerTimeOrDepth = GetTimeOrDepthInCurrentUnit(_moveMarker.Sample);

                    // The selected marker is looked up only to learn its origin; its position
                    // comes from _moveMarker.
                    Marker mrkr = _combinedMarkerBufferList.FirstOrDefault(x => x.Id == SelectedMarkerId);
                    if (mrkr == null)
                    {
                        ActorSystem.Log(SEVERITY.Error, string.Format("Unexpected : SelectedMarkerId:{0} not found in _combinedMarkerBufferList length: {1}", SelectedMarkerId, _combinedMarkerBufferList.Count));
                    }
                    else
                    {
                        // Surface markers get a leader line and their depth label from
                        // GetScalePosition over _depth, rather than from the time or depth
                        // converter.
                        bool drawLeaderLine = mrkr.MarkerOrigin == (MarkerOriginType.SURFACE).ToString();

                        _selectedMarkerLocation = _bitmapService.ConvertToCanvasSurfaceXY(_moveMarker.Trace,_moveMarker.Sample);
                        if (drawLeaderLine) // surface
                        {
                            // Horizontal label: trace index × tick interval × axis scale factor,
                            // formatted to two decimals with the unit; the last two arguments are
                            // the 50 px offsets used for surface markers.
                            _markerLocationIndicator.Draw(canvas, _selectedMarkerLocation, string.Format("{0:N2} {1}", (float)_moveMarker.Trace * HorizontalTickInterval * _axisScaleFactor, HorizontalAxisUnits),
                            String.Format("{0:N2} {1}", GetScalePosition(_depth, _moveMarker.Sample), VerticalAxisUnits), drawLeaderLine, 50, 50);

                        }
                        else
                        {
                            _markerLocationIndicator.Draw(canvas, _selectedMarkerLocation, string.Format("{0:N2} {1}", (float)_moveMarker.Trace * HorizontalTickInterval * _axisScaleFactor, HorizontalAxisUnits),
                            String.Format("{0:N2} {1}", markerTimeOrDepth, VerticalAxisUnits), drawLeaderLine, 0, 0);

                        }

                    }
                 }
                 else if (_selectedMarker == null || !MarkerMenuSlideOutVisible)
                {
                    // Clears the location indicator whenever no marker is selected or the
                    // slide-out is closed, so a stale label is not left behind.
                    _markerLocationIndicator.Reset();
                }

                // Gets ground velocity in metric units: metric input is used as is, while imperial
                // input is divided back and truncated to an int.
                if (_hyperbolaFittingStatus)
                {
                    float speedValue = _measurementSettings.MeasurementUnitsSelectionIndex == 0 ? SliderVelocity : (int)(SliderVelocity / Constants.METRICTOIMPERIAL_FACTOR); // line position is independent of unit
                    // A zero slider velocity is replaced by 100, so the fitter is never given
                    // zero.
                    float grVelocity = SliderVelocity == 0 ? 100 : speedValue;

                    _hyperbolaFitter.Draw(canvas, LinearGain, ZeroLevel, TraceInterval, CurrentProfileSamplingFrequency, grVelocity);
                }

                // While dragging, the label is taken from the mover's pixel location converted
                // back to a trace number, so it follows the finger rather than the stored marker.
                if (_moveMarkerStatus)
                {
                    var markerTimeOrDepth = GetTimeOrDepthInCurrentUnit(_moveMarker.Sample);
                    // This is true for markers that are not surface markers (the
                    // mover's allowVerticalMovement); the indicator lines take its negation. A
                    // selected id missing from the list throws here, and the outer catch then
                    // drops the rest of the frame.
                    var allowVerticalMovement = !_combinedMarkerBufferList.FirstOrDefault(x => x.Id == SelectedMarkerId).IsSurfaceMarker();
                    SKPoint imageXY = _bitmapService.ConvertToSampleNTraceNo(_markerMover.Location.X, _markerMover.Location.Y);
                    _markerLocationIndicator.Draw(canvas, _markerMover.Location, string.Format("{0:N2} {1}", imageXY.X * HorizontalTickInterval * _axisScaleFactor, HorizontalAxisUnits),
                        String.Format("{0:N2} {1}", markerTimeOrDepth, VerticalAxisUnits), !allowVerticalMovement, 25, 75);
                    _markerMover.Draw(canvas, LinearGain, allowVerticalMovement);
                }

                // Runs every frame, since pan and zoom change which traces and samples sit at the
                // canvas edges.
                UpdateAxisAfterZoomPan();

                // Automatic line adjustment sweep: each time the newest trace number passes the
                // threshold, the next delay value is sent and stepped. For example, start 10, step
                // 5, end 30 sends 10, 15, 20 and 25, then stops.
                if (Globals.LineAdjustment && !ShowLineAdjustment)
                {
                    int currentTraceNumber = (int)_traceStore.HighestCurrentTraceNumber;
                    if (currentTraceNumber > _nextLineAdjustmentTraceNumber)
                    {
                        if (_lineAdjustmentAutoValue < _lineAdjustmentEndValue)
                        {
                            ActorSystem.Log(SEVERITY.Info, string.Format("RefreshCanvas: _lineAdjustmentAutoValue:{0} currentTraceNumber:{1} _nextLineAdjustmentTraceNumber:{2}", _lineAdjustmentAutoValue, currentTraceNumber, _nextLineAdjustmentTraceNumber));
                            MarkerCommand(_lineAdjustmentAutoValue.ToString());
                            _antenna.SetDelayAdjValue((uint)_lineAdjustmentAutoValue);
                            _lineAdjustmentAutoValue = _lineAdjustmentAutoValue + _lineAdjustmentStepValue;
                        }

                        // The threshold moves forward even after the sweep reaches its end value,
                        // so this check keeps running every interval without sending anything.
                        _nextLineAdjustmentTraceNumber = currentTraceNumber + _lineAdjustmenTraceIntervalValue;
                    }
                }
            }
            catch (Exception exc)
            {
                ActorSystem.Log(SEVERITY.Error, "RefreshCanvas: Unexpected exception: " + exc.ToString());
            }
        }
        /// <summary>
        /// Converts the raw wheel count into the trace index used for the cursor line. For example,
        /// _wheelPos 1000 with trigCondition 10 gives trace 101, because of the integer division
        /// and the + 1.
        /// </summary>
        private void UpdateWheelPos()
        {
            //because position is signed int32, while trace_num is signed uint32, we need to convert it to avoid math overflow
            ////In gprMax antennas trig_dir is 1 always. We are basically detrreming the sign bit when wheel direction is 1, in this case we are afffectively "offsetting" the value of position. The effect of reinterpret casting is to 
            //obtain a normalised "cumulative" value that is monotonic. This normalisation makes use of the overflow to signed int when wheel direction is reverse. 
            uint wPos = (WheelDirection == 1) ? _wheelPos : uint.MaxValue - _wheelPos;
            var trigCondition = _antennaProp.trigCondition;
            this._wheelTracePos = (wPos / (uint)trigCondition) + 1;
        }

        /// <summary>
        /// VerticalScaleIndex 0 means the time scale; any other value means depth in the selected
        /// length unit.
        /// </summary>
        private double GetTimeOrDepthInCurrentUnit(int sample)
        {
            if(_measurementSettings.VerticalScaleIndex != 0)
                return GetDepthInCurrentUnit(sample);
            else
                return GetTimeForSample(sample);
        }
        private double GetTimeForSample(int sample)
        {
            // The converter's result is multiplied by 1e9, which turns seconds into the
            // nanoseconds shown on the time axis.
            return DepthVelocityConverter.GetTime(sample, ZeroLevel, GetSamplingFrequency(), 0) * 1e9;
        }

        private double GetDepthInCurrentUnit(int sample)
        {
            // Metric depth is used as is, and imperial depth is multiplied by the conversion
            // factor; Globals.Vg supplies the ground velocity.
            var conversionValue = _measurementSettings.MeasurementUnitsSelectionIndex == 0 ? 1f : Constants.METRICTOIMPERIAL_FACTOR;
            return DepthVelocityConverter.GetDepth(sample, ZeroLevel, GetSamplingFrequency(), 0, Globals.Vg) * conversionValue;
        }

        /// <summary>
        /// Measuring wins over Connected, so a disconnected antenna still shows Measuring while a
        /// measurement is flagged. Connected only matters when idle, and pending overrides
        /// everything except not being initialized.
        /// </summary>
        private void UpdateStatus(bool pending = false)
        {
            if (!Initialized)
                Status = Models.Enums.Status.NotInitialized;
            else if (pending)
                Status = Models.Enums.Status.Pending;
            else if (!Connected && !Measuring)
                Status = Models.Enums.Status.NotInitialized;
            else if (!Connected && Measuring)
                Status = Models.Enums.Status.Measuring;
            else if (Connected && Measuring)
                Status = Models.Enums.Status.Measuring;
            else if (Connected && !Measuring)
                Status = Models.Enums.Status.Idle;
            else
                Status = Models.Enums.Status.NotInitialized;
        }

        /// <summary>
        /// Copies the antenna's reported properties into view-model properties; the raw props are
        /// also kept in _antennaProp for UpdateWheelPos.
        /// </summary>
        private void OnAntennaSettings(Cu4ComLib.AntennaProp props)
        {
            try
            {
                _antennaProp = props;
                Samples = props.filesamples;
                // Only the low 16 bits of the mcu field are kept as the firmware value.
                AntennaFirmware = props.mcu & 0xffff;
                AntennaModelCode = props.model;
                AntennaType = props.type;
                AntennaSeparation = props.antennaSeparation;
                // ADC frequency times the number of runs, divided by 1000.
                SamplingFrequency = props.adc_freq * props.runs / 1000;
                WheelDirection = props.trig_dir;
                // The trigger button is enabled only when the antenna uses key triggering.
                TrigButtonEnabled = props.trigType == (uint)TRIGTYPE.Key;
                LineAdjustmentValue = (int)props.delayAdjValue;
            }
            catch(Exception exc)
            {
                ActorSystem.Log(SEVERITY.Error, "OnAntennaSettings: Unexpected exception: " + exc.ToString());

            }
        }

        private void OnMeasuringStarted()
        {
            Measuring = true;
            this.RefreshCanvasAfterUserInteraction();
            // Only security level 1 turns the antenna filter off; any other stored level,
            // including the default 0, turns it on.
            if(Preferences.Get("USERSECURITYLEVEL", (int)0) == 1)
            {
                Cu4ComLib.EnableAcqFilter(false);//disable background removal in antenna
            } 
            else
            {
                Cu4ComLib.EnableAcqFilter(true);//enable background removal in antenna for safety
            }
                
            ActorSystem.Log(SEVERITY.Info, "OnMeasuringStarted(): Measurement started received");
        }

        private void OnMeasuringStopped()
        {
            Measuring = false;
            Globals.Measuring = false;
            // Requests a battery reading once acquisition stops.
            _antenna.GetBatteryVoltage();
            this.RefreshCanvasAfterUserInteraction();
            ActorSystem.Log(SEVERITY.Info, "Measurement stopped received");
        }

        /// <summary>
        /// Sets the horizontal axis range from the trace numbers at the canvas's top-left and
        /// bottom-right corners, then redoes the vertical range through CalculateDepth.
        /// </summary>
        private void UpdateAxisAfterZoomPan()
        {
            try
            {
                SKPoint scaledPoint = _bitmapService.ConvertToSampleNTraceNo(0, 0);
                HorizontalAxisStart = scaledPoint.X * _horizontalTickInterval * _axisScaleFactor;

                scaledPoint = _bitmapService.ConvertToSampleNTraceNo(_canvasSurfaceWidth, _canvasSurfaceHeight);
                HorizontalAxisEnd = scaledPoint.X * _horizontalTickInterval * _axisScaleFactor;

                CalculateDepth(Globals.Vg);
            }
            catch (Exception exc)
            {
                ActorSystem.Log(SEVERITY.Error, "SetAxis: Unexpected exception: " + exc.ToString());
            }

        }

        /// <summary>
        /// Recomputes both axes after a settings change; unlike UpdateAxisAfterZoomPan, the
        /// horizontal axis comes from UpdateHorizontalAxis.
        /// </summary>
        private void UpdateDisplaySettings()
        {
            try
            {
                CalculateDepth(Globals.Vg);
                UpdateHorizontalAxis();
            }
            catch (Exception exc)
            {
                ActorSystem.Log(SEVERITY.Error, "UpdateDisplaySettings: Unexpected exception: " + exc.ToString());
            }
        }

        /// <summary>
        /// Works out the full time or depth of the profile and the vertical axis range for the
        /// visible part. It leaves everything unchanged when no profile is loaded, the profile has
        /// no samples, or the sampling frequency is 0.
        /// </summary>
        private void CalculateDepth(double groundVelocity)
        {
            try
            {
                if (_projectService.CurrentProfile == null)
                    return;
                uint samplingFrequency = GetSamplingFrequency();
                int samples = _projectService.CurrentProfile.Samples;
                if (samples == 0 || samplingFrequency == 0)
                    return;
                double timeOrDepth;
                if (_measurementSettings.VerticalScaleIndex == 0) // time
                {
                    VerticalAxisUnits = "[ns]";
                    // Time is measured at the last sample (samples − 1) relative to ZeroLevel, in
                    // ns.
                    timeOrDepth = DepthVelocityConverter.GetTime(samples - 1, ZeroLevel, samplingFrequency, 0) * 1e9;

                }
                else // depth
                {
                    // Depth is converted to feet after the calculation, so groundVelocity is
                    // always in metric units.
                    timeOrDepth = DepthVelocityConverter.GetDepth(samples - 1, ZeroLevel, samplingFrequency, 0, groundVelocity);
                    if (_measurementSettings.MeasurementUnitsSelectionIndex == 0)
                    {
                        VerticalAxisUnits = "[m]";
                    }
                    else
                    {
                        VerticalAxisUnits = "[ft]";
                        timeOrDepth = timeOrDepth * Constants.METRICTOIMPERIAL_FACTOR;
                    }
                }

                // Per-sample step below the zero level. For example, 513 samples, ZeroLevel 12 and
                // 50 ns give 50 / 500 = 0.1 ns per sample, and bottomY = −1.2.
                _verticalScale = timeOrDepth / (samples - 1 - ZeroLevel); //time per sample or depth per sample
                var bottomY = (-1 * ZeroLevel) * _verticalScale;

                // A NaN result leaves the axis and _depth as they were instead of pushing NaN into
                // the bindings.
                if (Double.IsNaN(timeOrDepth) || Double.IsNaN(bottomY))
                    return;

                // Works out to the same step as _verticalScale; in the example, (50 + 1.2) / 512 =
                // 0.1.
                var tickInterval = (timeOrDepth - bottomY) / (samples - 1);

                // the new axis has to be calculated after zooming
                SKPoint scaledPoint = _bitmapService.ConvertToSampleNTraceNo(0, 0);
                // Uses width − 1 and height − 1 so the bottom-right point is the last pixel inside
                // the canvas.
                SKPoint scaledPoint2 = _bitmapService.ConvertToSampleNTraceNo(_canvasSurfaceWidth - 1, _canvasSurfaceHeight - 1);
                // The axis starts at the sample under the top edge and spans the samples visible
                // between the top and bottom edges.
                VerticalAxisStart = bottomY + tickInterval * (scaledPoint.Y);

                VerticalAxisEnd = VerticalAxisStart + tickInterval * (scaledPoint2.Y - scaledPoint.Y);
               
                // Kept for GetScalePosition, which labels surface markers in the DrawOnCanvas move
                // indicator.
                _depth = timeOrDepth;

            }
            catch (Exception exc)
            {
                ActorSystem.Log(SEVERITY.Error, "UpdateDisplaySettings: Unexpected exception: " + exc.ToString());
            }
        }


        internal String GetVelocityUI()
        {
            return _measurementSettings.VelocityWithLabel;
        }

        /// <summary>
        /// Convert.ToUInt32 throws when the profile's FREQUENCY cannot be converted to an unsigned
        /// integer; CurrentProfile must be loaded before this is called.
        /// </summary>
        private uint GetSamplingFrequency()
        {
            return Convert.ToUInt32(_projectService.CurrentProfile.radFile.FREQUENCY);
        }

        /// <summary>
        /// The last assignment decides the stored value: the disabled colour when AGC is on, the
        /// enabled colour otherwise.
        /// </summary>
        private void InitLinearGainThumbColor()
        {
            LinearGainThumbColor = (Color)Application.Current.Resources["SliderThumbColorDisabled"];
            LinearGainThumbColor = (Color)Application.Current.Resources["SliderThumbColorEnabled"];
            LinearGainThumbColor = _agcEnabled ? (Color)Application.Current.Resources["SliderThumbColorDisabled"] : (Color)Application.Current.Resources["SliderThumbColorEnabled"];
        }

        /// <summary>
        /// With AGC on, gain and contrast use the fixed AGC defaults and the gain slider is
        /// disabled. Without it, the values saved by SetLinearGain and SetContrast are restored.
        /// </summary>
        private void SetGainAndContrast()
        {
            if (_agcEnabled)
            {
                LinearGain = Constants.DEFAULT_LINEARGAIN_AGC;
                Contrast = Constants.DEFAULT_CONTRAST_AGC;
            }
            else
            {
                LinearGain = Preferences.Get("LINEARGAIN", Constants.DEFAULT_LINEARGAIN);
                Contrast = Preferences.Get("CONTRAST", Constants.DEFAULT_CONTRAST);
            }
            LinearGainEnabled = true;
            LinearGainThumbColor = _agcEnabled ? (Color)Application.Current.Resources["SliderThumbColorDisabled"] : (Color)Application.Current.Resources["SliderThumbColorEnabled"];
            LinearGainEnabled = !_agcEnabled;
        }

        /// <summary>
        /// Maps the normalised contrast slider onto the bitmap contrast: a straight line up to
        /// quadraticStart, plus a power-1.6 term beyond it. The value is saved only when AGC is
        /// off, so AGC does not overwrite the user's setting.
        /// </summary>
        private void SetContrast()
        {
            if (_agcEnabled == false)
            {
                Preferences.Set("CONTRAST", _contrastSliderValue);
            }
            float contrastSliderValue = _contrastSliderValue;//contrastSliderValue = contrast entry normalised contrast slider Value

            // Without AGC, slider 0.5 gives 2.5, and slider 1.0 gives 5 + (35 × 0.4)^1.6 ≈ 5 +
            // 68.2 ≈ 73.2.
            float linearMax = 5f;
            float quadraticStart = 0.6f;
            int quadraticWeight = 35; 

            // With AGC the curve is flatter and starts bending later; slider 1.0 gives 3.3 + (35 ×
            // 0.3)^1.6 ≈ 3.3 + 43.0 ≈ 46.3.
            if (AgcEnabled)
            {
                linearMax = 3.3f;
                quadraticStart = 0.7f;
            }
            float linearPart = linearMax * contrastSliderValue;
            float quadraticPart;

            if (contrastSliderValue <= quadraticStart)
                quadraticPart = 0.0f;
            else
            {
                double fraction = (double)quadraticWeight * (double)(contrastSliderValue - quadraticStart);
                quadraticPart = (float)Math.Pow(fraction, 1.6);
            }

            _bitmapService.Contrast = linearPart + quadraticPart;
            this.RefreshCanvasAfterUserInteraction();
        }

        /// <summary>
        /// Maps the normalised gain slider onto the bitmap gain: 249 × position + 1, plus a squared
        /// term above 0.75. The value is saved only when AGC is off.
        /// </summary>
        private void SetLinearGain()
        {
            if (_agcEnabled == false)
            {
                Preferences.Set("LINEARGAIN", _linearGainSliderValue);
            }

            float gainSliderPosition = _linearGainSliderValue;//gainSliderPosition = gain Slider position. Is the normalized Gain Slider slider  position (from 0-1)


            // For example, position 0.5 gives 125.5, and position 1.0 gives 250 + (340 × 0.25)² =
            // 250 + 7225 = 7475.
            float slope = 249;
            float yIntercept = 1;
            float xScale = 340;
            float quadStart = 0.75f;

            float linearPart = slope * gainSliderPosition + yIntercept;
            float quadraticPart = 0;

            if (gainSliderPosition > quadStart)
            {
                float quadraticX = xScale * (gainSliderPosition - quadStart);
                quadraticPart = quadraticX * quadraticX;
            }
            _bitmapService.LinearGain = linearPart + quadraticPart;
            this.RefreshCanvasAfterUserInteraction(true);
        }
        /// <summary>
        /// Busy-waits on the calling thread until the gain slider has held still for 100 ms,
        /// restarting the wait whenever the value moves, and then applies the gain once.
        /// </summary>
        private float CheckForGainUpdate(float value)
        {
            DateTime start = DateTime.UtcNow;
            do
            {
                if (value != _linearGainSliderValue)
                {
                    start = DateTime.UtcNow;
                    value = _linearGainSliderValue;
                }
            } while (start.AddMilliseconds(100) >= DateTime.UtcNow);
            

            // The trace count picks whether a loading dialog is shown. During measurement the live
            // trace store count is used instead of the last loaded count.
            uint lastTraceNum = _lastTraceNum;//this is the number of traces in the latest frame + header traces.
            if (Measuring)
            {
                lastTraceNum = _traceStore.HighestCurrentTraceNumber;
            }

            // Above 6000 traces, re-rendering with the new gain can take noticeable time, so a
            // loading dialog is shown around it.
            if (lastTraceNum > 6000)
            {
                _loadingDialogCancelled = false;
                var loding = UserDialogs.Instance.Loading($"     {AppResources.Applyinggain}    \n\n", onCancel: null, cancelText: null, show: true, maskType: null);
                loding.Show();
                SetLinearGain();
                loding.Hide();
                loding.Dispose();
            }
            else
            {
                SetLinearGain();
            }
            // Cleared only after the gain has been applied, and the settled slider value is
            // returned.
            _checkingGainUpdate = false;
            return value;
        }


        /// <summary>
        /// Setting this stores the choice in preferences, passes it to the bitmap service and
        /// redraws before raising PropertyChanged.
        /// </summary>
        public bool BackgroundRemovalEnabled
        {
            get
            {
                return _backgroundRemovalEnabled;
            }

            set
            {
                _backgroundRemovalEnabled = value;
                Preferences.Set("BACKGROUNDREMOVAL", _backgroundRemovalEnabled);
                _bitmapService.BackgroundRemovalEnabled = value;
                this.RefreshCanvasAfterUserInteraction(true);
                OnPropertyChanged(nameof(BackgroundRemovalEnabled));
            }
        }
    }
}
