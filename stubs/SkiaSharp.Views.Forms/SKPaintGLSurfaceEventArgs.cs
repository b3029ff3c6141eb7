// Stand-in for SkiaSharp.Views.Forms.SKPaintGLSurfaceEventArgs (package not served here): carries
// the raster surface SKGLView paints on.
using System;

namespace SkiaSharp.Views.Forms
{
    public class SKPaintGLSurfaceEventArgs : EventArgs
    {
        public SKPaintGLSurfaceEventArgs(SKSurface surface)
        {
            Surface = surface;
        }

        public SKSurface Surface { get; }
    }
}
