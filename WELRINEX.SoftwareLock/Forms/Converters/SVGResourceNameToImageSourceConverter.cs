/*
 * Renders an SVG embedded as a manifest resource in this assembly into a bitmap-backed
 * Xamarin.Forms ImageSource. Convert builds the resource name from the bound value and parses the
 * converter parameter into Options (height, inversion, text replacements). It then rewrites the
 * SVG text if needed and loads it with SKSvg. It scales the drawing to the requested height in
 * device pixels and draws it onto a transparent SKBitmap, optionally through a
 * brightness-inverting filter. GetImageSource runs the same conversion from code, and ConvertBack
 * is unsupported.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using SkiaSharp;
using SkiaSharp.Extended.Svg;
using SkiaSharp.Views.Forms;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace WELRINEX.SoftwareLock.Forms.Converters
{
	/// <summary>
	/// Converts a SVG ResourceName in this library's assembly to an ImageSource for Xamarin.Forms.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class SVGResourceNameToImageSourceConverter : IValueConverter
	{
		public class Options
		{
			public int Height { get; private set; }
			public bool Invert { get; private set; }
			public Dictionary<string, string> ColorMapping { get; private set; } = new Dictionary<string, string>();

			/// <summary>
			/// Defaults are height 50 and no inversion; a string such as
			/// "Height:24;Invert;Mapping:#000=#fff" sets height 24, turns inversion on and adds one
			/// mapping, while unknown names are ignored.
			/// </summary>
			public Options(object p_objParameters)
			{
				Height = 50;
				Invert = false;

				if (p_objParameters is string)
				{
					foreach (string lstrParameter in (p_objParameters as string).Split(";".ToCharArray(),StringSplitOptions.RemoveEmptyEntries))
					{
						string[] larrParameter = lstrParameter.Split(":".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
						switch (larrParameter[0].Trim())
						{
							case "Height":
								Height = System.Convert.ToInt32(larrParameter[1].Trim(), CultureInfo.InvariantCulture);
								break;
							case "Invert":
								Invert = true;
								break;
							case "Mapping":
								// The Mapping value is a comma-separated list of from=to pairs,
								// and each from key must be unique because Dictionary.Add throws
								// on a repeated key.
								string[] larrMappings = larrParameter[1].Trim().Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
								for (int liIdx = 0; liIdx < larrMappings.Length; liIdx++)
								{
									string[] larrMap = larrMappings[liIdx].Trim().Split("=".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
									ColorMapping.Add(larrMap[0].Trim(), larrMap[1].Trim());
								}
								break;
							default:
								break;
						}
					}

				}
				else if (p_objParameters is int || p_objParameters is double || p_objParameters is OnPlatform<double>)
				{
					// OnPlatform starts from its Default, and each On entry whose platform list
					// contains the current runtime platform overrides it, so the last matching
					// entry wins.
					if (p_objParameters is OnPlatform<double>)
					{
						OnPlatform<double> lopParameter = p_objParameters as OnPlatform<double>;

						Height = System.Convert.ToInt32(lopParameter.Default, CultureInfo.InvariantCulture);

						foreach (On lonOn in lopParameter.Platforms)
						{
							if (lonOn.Platform.Contains(Device.RuntimePlatform))
							{
								Height = System.Convert.ToInt32(lonOn.Value, CultureInfo.InvariantCulture);
							}
						}
					}
					else
					{
						// Convert.ToInt32 rounds doubles to the nearest even integer on ties, so
						// 24.5 gives 24 and 25.5 gives 26.
						Height = System.Convert.ToInt32(p_objParameters, CultureInfo.InvariantCulture);
					}
				}
			}
		}

		/// <summary>
		/// Placing this marker anywhere in the bound name requests inversion; for example,
		/// "Lock[Invert]" loads Lock.svg inverted.
		/// </summary>
		public const string InvertString = "[Invert]";

		/// <summary>
		/// Reuses the converter registered in application resources under
		/// "SVGToImageSourceConverter" when it exists, and otherwise uses a fresh instance.
		/// </summary>
		public static ImageSource GetImageSource(string p_strSVGFileName, object p_objParameter = null)
		{
			SVGResourceNameToImageSourceConverter lconImage = null;
			if (Application.Current.Resources.ContainsKey("SVGToImageSourceConverter"))
			{
				lconImage = Application.Current?.Resources?["SVGToImageSourceConverter"] as SVGResourceNameToImageSourceConverter;
			}
			if(lconImage==null) lconImage = new SVGResourceNameToImageSourceConverter();

			return (ImageSource)lconImage.Convert(p_strSVGFileName,typeof(ImageSource),p_objParameter, System.Threading.Thread.CurrentThread.CurrentUICulture);
		}

		public object Convert(object p_objValue, Type p_tTargetType, object p_objParameter, CultureInfo p_ciCulture)
		{
			// A null value yields a null image rather than an error.
			if (p_objValue == null) return null;
			Assembly lassAssembly = typeof(SVGResourceNameToImageSourceConverter).Assembly;
			string lstrAssemblyName = lassAssembly.GetName().Name;
			string lstrIcon = System.Convert.ToString(p_objValue, System.Globalization.CultureInfo.InvariantCulture);
			bool lbInvert = lstrIcon.Contains(InvertString);
			if (lbInvert) lstrIcon = lstrIcon.Replace(InvertString, string.Empty);
			// For an assembly named A and the value "Key[Invert]", the resource name is
			// "A.Forms.Views.Key.svg".
			string lstrResourceName = $"{lstrAssemblyName}.Forms.Views.{lstrIcon}.svg";
			Options lcoOptions = new Options(p_objParameter);
			SKSvg lcoDrawing = new SKSvg();
			using (Stream lStream = lassAssembly.GetManifestResourceStream(lstrResourceName))
			{
				// The replacements run one after another on the same text, so the output of one
				// mapping can be matched again by a later one.
				if (lcoOptions.ColorMapping.Count > 0)
				{
					using (StreamReader lsrSVG = new System.IO.StreamReader(lStream))
					{
						StringBuilder lsbSvgReplace = new StringBuilder(lsrSVG.ReadToEnd());

						foreach (KeyValuePair<string, string> lkvpColorMapping in lcoOptions.ColorMapping)
						{
							lsbSvgReplace.Replace(lkvpColorMapping.Key, lkvpColorMapping.Value);
						}
						using (MemoryStream lmsSVGStream = new MemoryStream(Encoding.Default.GetBytes(lsbSvgReplace.ToString())))
						{
							lcoDrawing.Load(lmsSVGStream);
						}
					}

				}
				else lcoDrawing.Load(lStream);
			}
			float lfHeight = lcoDrawing.Picture.CullRect.Height;
			float lfWidth = lcoDrawing.Picture.CullRect.Width;

			SKMatrix lmatScalingMatrix = SKMatrix.CreateScale(1, 1);
			// The requested height is in device-independent units, so it is multiplied by display
			// density; with Height 50, density 2 and a 100x25 SVG, the scale is 4 and the bitmap
			// is 400x100.
			float lfScale = (float)(lcoOptions.Height * DeviceDisplay.MainDisplayInfo.Density / lcoDrawing.Picture.CullRect.Height);
			lmatScalingMatrix = SKMatrix.CreateScale(lfScale, lfScale);
			lfHeight *= lfScale;
			float lfNewWidth = lfWidth * lfScale;
			SKColorFilter lskcfInvert = null;
			if (lbInvert || lcoOptions.Invert)
			{
				// Either the name marker or the Invert option enables this filter, which inverts
				// brightness without grayscale and with zero contrast change.
				lskcfInvert = SKColorFilter.CreateHighContrast(false, SKHighContrastConfigInvertStyle.InvertBrightness, 0);
			}
			// The scaled dimensions are truncated to whole pixels.
			SKBitmap lbitSKBitmap = new SKBitmap((int)lfNewWidth, (int)lfHeight);
			// Only the bitmap is handed out; the other Skia objects are released once drawn.
			using (SKCanvas lSKCanvas = new SKCanvas(lbitSKBitmap))
			using (var lSKPaint = new SKPaint
			{
				ColorFilter = lskcfInvert
			})
			{
				// The canvas is cleared to transparent so that areas the picture does not cover
				// stay see-through.
				lSKCanvas.Clear(SKColors.Transparent);
				lSKCanvas.DrawPicture(lcoDrawing.Picture, ref lmatScalingMatrix, lSKPaint);
			}
			lskcfInvert?.Dispose();
			lcoDrawing.Picture.Dispose();
			// The implicit conversion wraps the bitmap in an image source, and the bitmap is not
			// disposed because the image source holds it.
			return (SKBitmapImageSource)lbitSKBitmap;
		}


		/// <summary>
		/// The conversion is one-way, and binding back always throws.
		/// </summary>
		public object ConvertBack(object p_objValue, Type p_tTargetType, object p_objParameter, CultureInfo p_ciCulture)
		{
			throw new NotImplementedException();
		}
	}
}
