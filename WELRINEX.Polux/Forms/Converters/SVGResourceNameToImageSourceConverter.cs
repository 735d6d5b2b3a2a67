/*
 * Renders an embedded SVG resource, named by the bound value, into a bitmap image source for
 * Xamarin.Forms. Convert first builds the resource name from the assembly name and strips an
 * optional [Invert] marker. It then parses the converter parameter into Options and applies any
 * text colour mapping to the SVG source. Finally it scales the picture to the requested height in
 * device pixels and draws it, inverted if asked. GetImageSource runs the same path from code
 * outside bindings.
 */
using System;
using System.Globalization;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

using SkiaSharp.Extended.Svg;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;
using Xamarin.Essentials;

namespace WELRINEX.Polux.Forms.Converters{

    public class SVGResourceNameToImageSourceConverter : IValueConverter{

        /// <summary>
        /// A value containing this marker anywhere is drawn inverted, and the marker is removed
        /// before the resource name is built, so "Logo[Invert]" loads Logo.svg.
        /// </summary>
        public const string InvertString = "[Invert]";

        /// <summary>
        /// Parsed converter parameter. A string is read as semicolon-separated items such as
        /// "Height:24;Invert;Mapping:a=b,c=d", and a number or OnPlatform&lt;double&gt; sets only
        /// the height. Any other parameter, including null, keeps height 50 and no inversion.
        /// </summary>
        public class Options{
            public int Height{
                get;
                private set;
            }

            public bool Invert{
                get;
                private set;
            }

            public Dictionary<string, string> ColorMapping{
                get;
                private set;
            } = new Dictionary<string, string>();

            public Options(object p_objParameters){
                Height = 50;
                Invert = false;
                if (p_objParameters is string){
                    foreach (var l_pParameter in (p_objParameters as string).Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries)){
                        var l_pValues = l_pParameter.Split(":".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                        // Items with unknown names are skipped. A Height or Mapping item with
                        // nothing after the colon throws at the [1] index, and because items split
                        // on every colon, a value cannot itself contain one.
                        var l_strItem = l_pValues[0].Trim();
                        switch (l_strItem){
                            case "Height":
                                Height = System.Convert.ToInt32(l_pValues[1].Trim(), CultureInfo.InvariantCulture);
                                break;
                            case "Invert":
                                Invert = true;
                                break;
                            case "Mapping":
                                var l_pMappings = l_pValues[1].Trim().Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                                for (int l_nIndex = 0; l_nIndex < l_pMappings.Length; l_nIndex++){
                                    var l_piPair = l_pMappings[l_nIndex].Trim().Split("=".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                                    // Dictionary.Add throws when the same source text is mapped
                                    // twice.
                                    ColorMapping.Add(l_piPair[0].Trim(), l_piPair[1].Trim());
                                }
                                break;
                        }
                    }
                    return;
                }
                else if (p_objParameters is int || p_objParameters is double || p_objParameters is OnPlatform<double>){
                    var l_pOnPlatform = p_objParameters as OnPlatform<double>;
                    if (l_pOnPlatform != null){
                        Height = System.Convert.ToInt32(l_pOnPlatform.Default, CultureInfo.InvariantCulture);
                        // Each entry whose platform list includes the running platform overrides
                        // the default, so when several match, the last one wins.
                        foreach (var l_pOn in l_pOnPlatform.Platforms){
                            if (l_pOn.Platform.Contains(Device.RuntimePlatform)){
                                Height = System.Convert.ToInt32(l_pOn.Value, CultureInfo.InvariantCulture);
                            }
                        }
                    }
                    else{
                        Height = System.Convert.ToInt32(p_objParameters, CultureInfo.InvariantCulture);
                    }
                }
            }
        }

        public static ImageSource GetImageSource(string p_strSVGFileName, object p_objParameter = null){
            SVGResourceNameToImageSourceConverter l_pConverter = null;
            // A converter registered under this key is preferred, otherwise a new one is made;
            // both give the same result, since the converter holds no instance state.
            if (Application.Current.Resources.ContainsKey("SVGToImageSourceConverter")){
                l_pConverter = Application.Current?.Resources?["SVGToImageSourceConverter"] as SVGResourceNameToImageSourceConverter;
            }
            if (l_pConverter == null){
                l_pConverter = new SVGResourceNameToImageSourceConverter();
            }

            return (ImageSource)l_pConverter.Convert(p_strSVGFileName, typeof(ImageSource), p_objParameter, Thread.CurrentThread.CurrentUICulture);
        }

        public object Convert(object p_objValue, Type p_tTargetType, object p_objParameter, CultureInfo p_ciCulture){
            if (p_objValue == null){
                return null;
            }

            var l_pAssembly = typeof(SVGResourceNameToImageSourceConverter).Assembly;
            var l_strAssemblyName = l_pAssembly.GetName().Name;

            var l_strResourceId = System.Convert.ToString(p_objValue, CultureInfo.InvariantCulture);
            bool l_bInvert = l_strResourceId.Contains(InvertString);
            if (l_bInvert){
                l_strResourceId = l_strResourceId.Replace(InvertString, string.Empty);
            }
            // With assembly name A and value "Icons.Home", the resource read is
            // A.Forms.Images.Icons.Home.svg.
            var l_strResourceName = $"{l_strAssemblyName}.Forms.Images.{l_strResourceId}.svg";
            var l_pOptions = new Options(p_objParameter);

            SKSvg l_pSVG = new SKSvg();
            using (var l_pStream = l_pAssembly.GetManifestResourceStream(l_strResourceName)){
                // A name that matches no embedded image gives no image.
                if (l_pStream == null){
                    return null;
                }
                // Mapping is plain text replacement over the whole SVG source, done pair by pair,
                // so a later pair can rewrite text produced by an earlier one.
                if (l_pOptions.ColorMapping.Count > 0){
                    using (var l_pStreamReader = new StreamReader(l_pStream)){
                        var l_pStreamResult = new StringBuilder(l_pStreamReader.ReadToEnd());
                        foreach(var l_pMapPair in l_pOptions.ColorMapping){
                            l_pStreamResult.Replace(l_pMapPair.Key, l_pMapPair.Value);
                        }
                        using (MemoryStream l_msStream = new MemoryStream(Encoding.Default.GetBytes(l_pStreamResult.ToString()))){
                            l_pSVG.Load(l_msStream);
                        }
                    }
                }
                else{
                    l_pSVG.Load(l_pStream);
                }
            }
            var l_nHeight = l_pSVG.Picture.CullRect.Height;
            var l_nWidth = l_pSVG.Picture.CullRect.Width;
            var l_pMatrix = SKMatrix.CreateScale(1f, 1f);
            // The requested height is in device-independent units and is multiplied by display
            // density to get pixels, then divided by the picture's cull height. For example,
            // height 50 at density 2 on a 100-unit-high picture gives scale 1.0 and a 100-pixel
            // bitmap; width keeps the aspect ratio.
            var l_nScale = (float)(l_pOptions.Height * DeviceDisplay.MainDisplayInfo.Density / l_pSVG.Picture.CullRect.Height);
            l_pMatrix = SKMatrix.CreateScale(l_nScale, l_nScale);
            l_nHeight *= l_nScale;
            var l_nScaledWidth = l_nWidth * l_nScale;
            SKColorFilter l_pFilter = null;
            // Inversion comes either from the marker in the bound value or from Invert in the
            // parameter.
            if (l_bInvert || l_pOptions.Invert){
                // Inverts brightness while the zero contrast argument leaves contrast unchanged.
                l_pFilter = SKColorFilter.CreateHighContrast(false, SKHighContrastConfigInvertStyle.InvertBrightness, 0.0f);
            }
            // Scaled sizes are truncated to whole pixels.
            var l_pBitmap = new SKBitmap((int)l_nScaledWidth, (int)l_nHeight, false);

            // Only the bitmap is handed out; the other Skia objects are released once drawn.
            using (var l_pCanvas = new SKCanvas(l_pBitmap))
            using (var l_pPaint = new SKPaint()){
                l_pCanvas.Clear(SKColors.Transparent);
                l_pPaint.ColorFilter = l_pFilter;
                l_pCanvas.DrawPicture(l_pSVG.Picture, ref l_pMatrix, l_pPaint);
            }
            l_pFilter?.Dispose();
            l_pSVG.Picture.Dispose();

            // The implicit SkiaSharp.Views.Forms conversion wraps the bitmap as an ImageSource.
            return (SKBitmapImageSource)l_pBitmap;
        }

        public object ConvertBack(object p_objValue, Type p_tTargetType, object p_objParameter, CultureInfo p_ciCulture){
            throw new NotImplementedException();
        }
    }
}
