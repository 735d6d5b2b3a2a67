// Replacement for SkiaSharp.Extended.Svg SKSvg: loads an SVG into a Skia picture through Svg.Skia.
using System.IO;

namespace SkiaSharp.Extended.Svg
{
    public class SKSvg
    {
        private readonly global::Svg.Skia.SKSvg m_svgSvg = new global::Svg.Skia.SKSvg();

        /// <summary>Get the picture of the last SVG loaded.</summary>
        public SKPicture Picture
        {
            get { return m_svgSvg.Picture; }
        }

        /// <summary>Load an SVG document from the stream and return its picture.</summary>
        public SKPicture Load(Stream p_stStream)
        {
            return m_svgSvg.Load(p_stStream);
        }
    }
}
