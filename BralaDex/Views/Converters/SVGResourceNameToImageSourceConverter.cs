using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;

using SkiaSharp;
using SkiaSharp.Extended.Svg;
using SkiaSharp.Views.Forms;

using Xamarin.Essentials;
using Xamarin.Forms;

namespace BralaDex.Views.Converters
{
	/// <summary>
	/// Value converter that loads an embedded SVG by resource name and renders it into a bitmap of
	/// a requested height, scaled by the display density.
	/// </summary>
	public class SVGResourceNameToImageSourceConverter : IValueConverter
	{
		/// <summary>
		/// Marker that may be embedded anywhere in the resource name; it is stripped before lookup
		/// and forces colour inversion like the "Invert" option.
		/// </summary>
		public const string InvertString = "[Invert]";
		private const string ConverterResourceKey = "SVGToImageSourceConverter";

		/// <summary>
		/// Transforms the specified svg in an bitmap. Color mappings given in the parameter are applied to the svg content.
		/// </summary>
		/// <param name="p_strSVGFileName">The resource name of the svg file.</param>
		/// <param name="p_objParameter">Parameter specifying the height, the color mappings and whether the image should be inverted (see <see cref="Options"/>).</param>
		/// <returns>The image source containing the transformed svg.</returns>
		public static ImageSource GetImageSource(string p_strSVGFileName, object p_objParameter = null)
		{
			SVGResourceNameToImageSourceConverter l_ImageConverter = null;
			// Prefers the instance registered in the application resources so static callers share
			// it; otherwise a fresh instance behaves the same, because the converter holds no
			// state.
			if (Application.Current.Resources.ContainsKey(ConverterResourceKey))
			{
				l_ImageConverter = (SVGResourceNameToImageSourceConverter)Application.Current.Resources[ConverterResourceKey];
			}
			else
			{
				l_ImageConverter = new SVGResourceNameToImageSourceConverter();
			}

			return (ImageSource)l_ImageConverter.Convert(p_strSVGFileName, typeof(ImageSource),
				p_objParameter, Thread.CurrentThread.CurrentUICulture);
		}

		public object Convert(object p_objValue, Type p_tTargetType, object p_objParameter,
			CultureInfo p_ciCulture)
		{
			if (p_objValue == null)
			{
				return null;
			}

			Assembly l_assAssembly = typeof(SVGResourceNameToImageSourceConverter).Assembly;
			string l_strAssemblyName = l_assAssembly.GetName().Name;
			string l_strResourceName = System.Convert.ToString(p_objValue, CultureInfo.InvariantCulture);
			// Contains/Replace remove every occurrence of the marker, so "[Invert]Tree" and
			// "Tree[Invert]" both resolve to "Tree".
			bool l_bInvertString = l_strResourceName.Contains(InvertString);

			if (l_bInvertString)
			{
				l_strResourceName = l_strResourceName.Replace(InvertString, string.Empty);
			}
			// Resources are looked up as "<assembly>.Views.Images.<name>.svg", so the name must
			// use the dotted embedded-resource form without the extension.
			string l_strSVGFilePath = string.Format("{0}.Views.Images.{1}.svg", l_strAssemblyName,
				l_strResourceName);

			Options l_op = new Options(p_objParameter);

			SKSvg l_svgSkSvg = new SKSvg();
			using (Stream l_stream = l_assAssembly.GetManifestResourceStream(l_strSVGFilePath))
			{
				// Colour mappings are plain text replacements over the raw SVG markup, applied in
				// dictionary order, so one mapping's output can be matched again by a later key.
				if (l_op.ColorMapping.Count > 0)
				{
					// stream could not be loaded directly because of the svg color attribute
					using (StreamReader l_streamReader = new StreamReader(l_stream))
					{
						StringBuilder l_svgContent = new StringBuilder(l_streamReader.ReadToEnd());
						foreach (System.Collections.Generic.KeyValuePair<string, string> l_itColorMapping in l_op.ColorMapping)
						{
							l_svgContent.Replace(l_itColorMapping.Key, l_itColorMapping.Value);
						}

						// The edited markup is re-encoded with the platform default encoding
						// before parsing, not the encoding of the original resource.
						using (MemoryStream l_memoryStream = new MemoryStream(Encoding.Default.GetBytes(l_svgContent.ToString())))
						{
							l_svgSkSvg.Load(l_memoryStream);
						}
					}
				}
				else
				{
					l_svgSkSvg.Load(l_stream);
				}
			}

			// The bitmap below is as wide and as high as the picture's cull rect, both scaled
			// alike.
			float l_fHeight = l_svgSkSvg.Picture.CullRect.Height;
			float l_fWidth = l_svgSkSvg.Picture.CullRect.Width;

			// Scale is based only on the picture height, so aspect ratio is kept. Example: Height
			// 50 at density 2 with a 100-unit-high picture gives 1.0.
			float l_fScaleFactor = (float)(l_op.Height * DeviceDisplay.MainDisplayInfo.Density / l_svgSkSvg.Picture.CullRect.Height);
			SKMatrix l_MatrixZoom = SKMatrix.CreateScale(l_fScaleFactor, l_fScaleFactor);

			// stream size must be adapted local
			l_fHeight *= l_fScaleFactor;
			l_fWidth *= l_fScaleFactor;

			// color filter
			SKColorFilter l_colFilInverted = null;
			if (l_bInvertString || l_op.Invert)
			{
				l_colFilInverted = SKColorFilter.CreateHighContrast(false, SKHighContrastConfigInvertStyle.InvertBrightness, 0f);
			}

			// The float sizes are truncated to ints, so fractional pixels are dropped.
			SKBitmap l_bitBitmap = new SKBitmap((int)l_fWidth, (int)l_fHeight, false);
			using (l_colFilInverted)
			using (SKCanvas l_skCanvas = new SKCanvas(l_bitBitmap))
			using (SKPaint l_skPaint = new SKPaint())
			{
				l_skCanvas.Clear(SKColors.Transparent);
				l_skPaint.ColorFilter = l_colFilInverted;
				l_skCanvas.DrawPicture(l_svgSkSvg.Picture, ref l_MatrixZoom, l_skPaint);
			}

			// Rendering happens on every Convert call; no bitmap is cached between calls.
			return (SKBitmapImageSource)l_bitBitmap;
		}

		public object ConvertBack(object p_objValue, Type p_tTargetType, object p_objParameter,
			CultureInfo p_ciCulture)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Class to handle options of the bitmap transformation.
		/// </summary>
		public class Options
		{
			public int Height { get; private set; }

			public bool Invert { get; private set; }
			public System.Collections.Generic.Dictionary<string, string> ColorMapping { get; private set; } = new System.Collections.Generic.Dictionary<string, string>();

			/// <summary>
			/// Parses either a string such as "Height:32;Invert;Mapping:#000=#fff,#111=#eee", a
			/// number or a platform-specific double used as the height. Any other parameter type
			/// keeps the defaults of 50 with no inversion.
			/// </summary>
			public Options(object p_objParameters)
			{
				this.Height = 50;
				this.Invert = false;

				if (p_objParameters is string)
				{
					foreach (string l_strCurrentParameter in (p_objParameters as string).Split(";".ToCharArray(),
						StringSplitOptions.RemoveEmptyEntries))
					{
						string[] l_strarCurrentParameterInfo = l_strCurrentParameter.Split(":".ToCharArray(),
							StringSplitOptions.RemoveEmptyEntries);
						// Unknown keys are ignored. A "Height" or "Mapping" key without a value
						// after the colon throws an index exception.
						switch (l_strarCurrentParameterInfo[0].Trim())
						{
							case "Height":
								this.Height = System.Convert.ToInt32(l_strarCurrentParameterInfo[1].Trim(),
									CultureInfo.InvariantCulture);
								break;
							case "Invert":
								this.Invert = true;
								break;
							case "Mapping":
								string[] l_strarCurrentParameterValue = l_strarCurrentParameterInfo[1].Trim().Split(",".ToCharArray(),
								StringSplitOptions.RemoveEmptyEntries);
								for (int l_iIndex = 0; l_iIndex < l_strarCurrentParameterValue.Length; l_iIndex++)
								{
									string[] l_strarCurrentParameterColorInfo = l_strarCurrentParameterValue[l_iIndex].Trim().Split("=".ToCharArray(),
										StringSplitOptions.RemoveEmptyEntries);
									// A key that appears twice throws, because Dictionary.Add
									// rejects duplicates.
									this.ColorMapping.Add(l_strarCurrentParameterColorInfo[0].Trim(), l_strarCurrentParameterColorInfo[1].Trim());
								}
								break;
						}
					}
				}
				else if (p_objParameters is int || p_objParameters is double || p_objParameters is OnPlatform<double>)
				{
					OnPlatform<double> l_op = p_objParameters as OnPlatform<double>;
					if (l_op != null)
					{
						this.Height = System.Convert.ToInt32(l_op.Default, CultureInfo.InvariantCulture);

						// A later matching platform entry overrides an earlier one and the default
						// value.
						foreach (On l_opCurrent in l_op.Platforms)
						{
							if (l_opCurrent.Platform.Contains(Device.RuntimePlatform))
							{
								this.Height = System.Convert.ToInt32(l_opCurrent.Value, CultureInfo.InvariantCulture);
							}
						}
					}
					else
					{
						this.Height =
							System.Convert.ToInt32(p_objParameters, CultureInfo.InvariantCulture);
					}
				}
			}
		}
	}
}
