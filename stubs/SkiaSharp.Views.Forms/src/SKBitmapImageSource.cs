// Stand-in for SkiaSharp.Views.Forms SKBitmapImageSource: an ImageSource holding a Skia bitmap.
using Xamarin.Forms;

namespace SkiaSharp.Views.Forms
{
    public sealed class SKBitmapImageSource : ImageSource
    {
        public static readonly BindableProperty BitmapProperty =
            BindableProperty.Create(nameof(Bitmap), typeof(SKBitmap), typeof(SKBitmapImageSource), null,
                propertyChanged: (p_boBindable, p_objOld, p_objNew) => ((SKBitmapImageSource)p_boBindable).OnSourceChanged());

        /// <summary>Get or set the bitmap shown.</summary>
        public SKBitmap Bitmap
        {
            get { return (SKBitmap)GetValue(BitmapProperty); }
            set { SetValue(BitmapProperty, value); }
        }

        public override bool IsEmpty
        {
            get { return Bitmap == null; }
        }

        public static implicit operator SKBitmapImageSource(SKBitmap p_bmpBitmap)
        {
            return new SKBitmapImageSource { Bitmap = p_bmpBitmap };
        }
    }
}
