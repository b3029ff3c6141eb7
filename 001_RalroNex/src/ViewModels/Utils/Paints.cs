/*
 * Holds shared, ready-made SkiaSharp paints for cursors, object markers and surface markers. Each
 * one is a single static object, and readonly protects only the field, so changing a property on
 * one of these paints changes it for every place that uses it.
 */
using SkiaSharp;

namespace RalroNex.ViewModels.Utils
{
    public static class Paints
    {
        public static readonly SKPaint CursorPaint = new SKPaint()
        {
            Color = SKColors.Yellow,
            StrokeWidth = 2
        };

        public static readonly SKPaint ObjectMarkerPaint = new SKPaint()
        {
            TextSize = 50.0f,
            Color = SKColors.OrangeRed,
            StrokeWidth = 25,
        };

        /// <summary>
        /// Same colour as ObjectMarkerPaint, with half the text size for labels.
        /// </summary>
        public static readonly SKPaint ObjectMarkerTextPaint = new SKPaint()
        {
            TextSize = 25.0f,
            Color = SKColors.OrangeRed,
            StrokeWidth = 15,
        };

        public static readonly SKPaint SurfaceMarkerPaint = new SKPaint()
        {
            TextSize = 50.0f,
            Color = SKColors.Red,
            StrokeWidth = 1,
            IsAntialias = true,
            StrokeCap = SKStrokeCap.Round,
            Style = SKPaintStyle.StrokeAndFill
        };

        /// <summary>
        /// White fill used with SurfaceMarkerWithAnnotationOutliningPaint, which has the same text
        /// size. Drawing the outline over the fill gives white text or shapes with a black edge.
        /// </summary>
        public static readonly SKPaint SurfaceMarkerWithAnnotation = new SKPaint()
        {
            TextSize = 50.0f,
            Color = SKColors.White, 
            StrokeWidth = 1,
            IsAntialias = true,
            StrokeCap = SKStrokeCap.Round,
            Style = SKPaintStyle.StrokeAndFill
        };

        /// <summary>
        /// Stroke style only, so it draws just the outline of the shape.
        /// </summary>
        public static readonly SKPaint SurfaceMarkerWithAnnotationOutliningPaint = new SKPaint()
        {
            TextSize = 50.0f,
            Color = SKColors.Black,
            StrokeWidth = 3,
            IsAntialias = true,
            StrokeCap = SKStrokeCap.Round,
            Style = SKPaintStyle.Stroke
        };

        /// <summary>
        /// WithAlpha(63) makes black about a quarter opaque (63 of 255), giving a translucent
        /// backdrop behind marker numbers.
        /// </summary>
        public static readonly SKPaint SurfaceMarkerNumberBackground = new SKPaint()
        {
            TextSize = 50.0f,
            Color = SKColors.Black.WithAlpha(63),
            StrokeWidth = 3,
            IsAntialias = true,
            StrokeCap = SKStrokeCap.Round,
            Style = SKPaintStyle.Fill
        };



        /// <summary>
        /// FakeBoldText thickens the glyphs synthetically, so no bold typeface is needed.
        /// </summary>
        public static readonly SKPaint SurfaceMarkerTextPaint = new SKPaint()
        {
            TextSize = 25.0f,
            FakeBoldText = true,
            Color = SKColors.OrangeRed,
            StrokeWidth = 15,
        };
    }
}
