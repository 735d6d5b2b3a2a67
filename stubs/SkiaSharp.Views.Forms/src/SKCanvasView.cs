// Stand-in for SkiaSharp.Views.Forms SKCanvasView: without a screen, each redraw paints a raster surface of the view's size.
using System;
using Xamarin.Forms;

namespace SkiaSharp.Views.Forms
{
    public class SKCanvasView : View
    {
        public static readonly BindableProperty IgnorePixelScalingProperty =
            BindableProperty.Create(nameof(IgnorePixelScaling), typeof(bool), typeof(SKCanvasView), false);

        /// <summary>Get or set if the surface is sized in device-independent units.</summary>
        public bool IgnorePixelScaling
        {
            get { return (bool)GetValue(IgnorePixelScalingProperty); }
            set { SetValue(IgnorePixelScalingProperty, value); }
        }

        /// <summary>Raised when the surface must be drawn.</summary>
        public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;

        /// <summary>
        /// Draw the surface again: a raster surface of the view's size (its requested size before layout) is
        /// handed to <see cref="PaintSurface"/>. Nothing is drawn while the view has no size.
        /// </summary>
        public void InvalidateSurface()
        {
            double l_dWidth = Width > 0 ? Width : WidthRequest;
            double l_dHeight = Height > 0 ? Height : HeightRequest;
            if (l_dWidth <= 0 || l_dHeight <= 0) return;

            var l_siInfo = new SKImageInfo((int)Math.Ceiling(l_dWidth), (int)Math.Ceiling(l_dHeight));
            using (var l_ssSurface = SKSurface.Create(l_siInfo))
            {
                PaintSurface?.Invoke(this, new SKPaintSurfaceEventArgs(l_ssSurface, l_siInfo));
            }
        }

        protected override void OnSizeAllocated(double p_dWidth, double p_dHeight)
        {
            base.OnSizeAllocated(p_dWidth, p_dHeight);
            InvalidateSurface();
        }
    }
}
