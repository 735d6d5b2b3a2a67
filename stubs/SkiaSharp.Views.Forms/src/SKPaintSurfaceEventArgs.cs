// Stand-in for SkiaSharp.Views.Forms SKPaintSurfaceEventArgs: the surface to draw on and its size.
using System;

namespace SkiaSharp.Views.Forms
{
    public class SKPaintSurfaceEventArgs : EventArgs
    {
        public SKPaintSurfaceEventArgs(SKSurface p_ssSurface, SKImageInfo p_siInfo)
        {
            Surface = p_ssSurface;
            Info = p_siInfo;
        }

        public SKSurface Surface { get; }
        public SKImageInfo Info { get; }
    }
}
