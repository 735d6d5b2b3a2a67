/*
 * Shows a square image that is rebuilt from an embedded SVG whenever Circumference,
 * MechanicalDamage or SurfaceDecay changes. Each change runs UpdateDrawing. It copies the base
 * document loaded once in the constructor, sets the size of one rectangle and one circle in
 * proportion to the values, and renders the copy to a bitmap image source. Without a circumference
 * a named placeholder image from the converter is shown instead.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;

using BralaDex.Views.Converters;

using SkiaSharp;
using SkiaSharp.Extended.Svg;
using SkiaSharp.Views.Forms;

using Xamarin.Essentials;
using Xamarin.Forms;

namespace BralaDex.Views.Controls
{
	public class DCalcDrawing : RelativeLayout
	{
		public static readonly BindableProperty CircumferenceProperty = BindableProperty.Create(nameof(Circumference), typeof(double?),
			typeof(DCalcDrawing), propertyChanged: OnCircumferenceChanged);

		public static readonly BindableProperty MechanicalDamageProperty = BindableProperty.Create(nameof(MechanicalDamage), typeof(double?),
			typeof(DCalcDrawing), propertyChanged: OnMechanicalDamageChanged);
		public static readonly BindableProperty SurfaceDecayProperty = BindableProperty.Create(nameof(SurfaceDecay), typeof(double?),
			typeof(DCalcDrawing), propertyChanged: OnSurfaceDecayChanged);


		public double? Circumference
		{
			get { return (double?)GetValue(CircumferenceProperty); }
			set { SetValue(CircumferenceProperty, value); }
		}

		public double? MechanicalDamage
		{
			get { return (double?)GetValue(MechanicalDamageProperty); }
			set { SetValue(MechanicalDamageProperty, value); }
		}
		public double? SurfaceDecay
		{
			get { return (double?)GetValue(SurfaceDecayProperty); }
			set { SetValue(SurfaceDecayProperty, value); }
		}

		private ImageButton m_ibDrawing;
		private XDocument m_xdSVGBase;

		public DCalcDrawing()
		{
			this.m_ibDrawing = new ImageButton();
			// Every constraint uses the smaller of the parent's width and height, so the image
			// stays square and centred on the longer axis.
			base.Children.Add(m_ibDrawing,
				xConstraint: Constraint.RelativeToParent(parent => (parent.Width - this.GetImageWidth(parent)) / 2),
				yConstraint: Constraint.RelativeToParent(parent => (parent.Height - this.GetImageHeight(parent)) / 2),
				widthConstraint: Constraint.RelativeToParent(parent => this.GetImageWidth(parent)),
				heightConstraint: Constraint.RelativeToParent(parent => this.GetImageHeight(parent)));

			// The base document is parsed only here; UpdateDrawing edits copies of it, so changes
			// from earlier values never build up.
			using (StreamReader l_srSVGBase = new StreamReader(typeof(DCalcDrawing).GetTypeInfo().Assembly.GetManifestResourceStream("BralaDex.Views.Images.DCalc.svg")))
			{
				this.m_xdSVGBase = XDocument.Load(l_srSVGBase);
			}
			// At construction all three properties are still null, so this sets the "None"
			// placeholder.
			this.UpdateDrawing();
		}

		private double GetImageWidth(RelativeLayout p_rlParent)
		{
			return Math.Min(p_rlParent.Height, p_rlParent.Width);
		}

		private double GetImageHeight(RelativeLayout p_rlParent)
		{
			return Math.Min(p_rlParent.Height, p_rlParent.Width);
		}

		private void UpdateDrawing()
		{
			if (!this.Circumference.HasValue)
			{
				m_ibDrawing.Source = SVGResourceNameToImageSourceConverter.GetImageSource("None");
			}
			else if (this.MechanicalDamage.HasValue || this.SurfaceDecay.HasValue)
			{
				XDocument l_xdSVG = new XDocument(m_xdSVGBase);
				XNamespace l_xnDefaultNamespace = l_xdSVG.Root.GetDefaultNamespace();

				// The result is mapped onto 180 drawing units. Example: circumference 314.16 gives
				// 100 and a scale of 1.8.
				double l_dRadius = this.Circumference.Value / Math.PI;
				double l_dScale = 180 / l_dRadius;

				// A zero value is handled like null, so the base rectangle is left as it is.
				if (this.MechanicalDamage != null && this.MechanicalDamage != 0)
				{
					// Capping at 180 keeps the width at zero or more while the right edge stays at
					// 190. Example with scale 1.8: damage 20 gives depth 36, x 46 and width 144.
					double l_dDamageDepth = Math.Min(l_dScale * this.MechanicalDamage.Value, 180);

					double l_dX = 10 + l_dDamageDepth;
					double l_dWidth = 180 - l_dDamageDepth;

					// Any rect without an id attribute would fail here, because no null check is
					// made. First throws if no rect has the id.
					XElement l_xeMechanicalDamage = l_xdSVG.Descendants(l_xnDefaultNamespace + "rect").Where(l_xeCurrent => l_xeCurrent.Attribute("id").Value == "ID_MECH_DAMAGE").First();
					l_xeMechanicalDamage.Attribute("x").Value = Convert.ToString(l_dX, CultureInfo.InvariantCulture);
					l_xeMechanicalDamage.Attribute("width").Value = Convert.ToString(l_dWidth, CultureInfo.InvariantCulture);
				}

				if (this.SurfaceDecay != null && this.SurfaceDecay != 0)
				{
					// Half the scaled decay is used, capped at 90 so the ring never passes the
					// centre. Example: scale 1.8 and decay 10 give width 9.
					double l_dDecayWidth = Math.Min(l_dScale * this.SurfaceDecay.Value / 2, 90);

					// The ring radius is set inward by half the stroke so its outer edge stays at
					// 90. Example: width 20 gives r 80 and stroke 20, covering radii 70 to 90.
					double l_dDecayRadius = 90 - l_dDecayWidth / 2;

					double l_dStrokeWidth = l_dDecayWidth;

					XElement l_xeSurfaceDecay = l_xdSVG.Descendants(l_xnDefaultNamespace + "circle").Where(l_xeCurrent => l_xeCurrent.Attribute("id")?.Value == "ID_SURF_DECAY").First();
					l_xeSurfaceDecay.Attribute("r").Value = Convert.ToString(l_dDecayRadius, CultureInfo.InvariantCulture);
					l_xeSurfaceDecay.Attribute("stroke-width").Value = Convert.ToString(l_dStrokeWidth, CultureInfo.InvariantCulture);
				}

				this.m_ibDrawing.Source = GetImageSource(l_xdSVG);
			}
			else
			{
				// With a circumference but no damage or decay, the unedited base drawing is shown.
				this.m_ibDrawing.Source = GetImageSource(this.m_xdSVGBase);
			}
		}

		/// <summary>
		/// Renders the SVG into a bitmap at the display density, as SVGResourceNameToImageSourceConverter
		/// does for the embedded images.
		/// </summary>
		private static ImageSource GetImageSource(XDocument p_xdSVG)
		{
			SKSvg l_svgSkSvg = new SKSvg();
			using (MemoryStream l_memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(p_xdSVG.ToString())))
			{
				l_svgSkSvg.Load(l_memoryStream);
			}
			// The bitmap size comes from the SVG's own cull rect times the screen density. No
			// height option is applied here.
			float l_fScaleFactor = (float)DeviceDisplay.MainDisplayInfo.Density;
			SKMatrix l_MatrixZoom = SKMatrix.CreateScale(l_fScaleFactor, l_fScaleFactor);
			SKBitmap l_bitBitmap = new SKBitmap((int)(l_svgSkSvg.Picture.CullRect.Width * l_fScaleFactor), (int)(l_svgSkSvg.Picture.CullRect.Height * l_fScaleFactor));
			using (SKCanvas l_skCanvas = new SKCanvas(l_bitBitmap))
			{
				// Clearing to transparent leaves the areas outside the drawn shapes see-through.
				l_skCanvas.Clear(SKColors.Transparent);
				l_skCanvas.DrawPicture(l_svgSkSvg.Picture, ref l_MatrixZoom);
			}
			return (SKBitmapImageSource)l_bitBitmap;
		}

		/// <summary>
		/// Every handler redraws from all three current values, so the order in which bindings
		/// arrive does not matter. Each assignment still renders once.
		/// </summary>
		private static void OnMechanicalDamageChanged(BindableObject p_objBindable, object p_objOldValue, object p_objNewValue)
		{
			((DCalcDrawing)p_objBindable).UpdateDrawing();
		}

		private static void OnSurfaceDecayChanged(BindableObject p_objBindable, object p_objOldValue, object p_objNewValue)
		{
			((DCalcDrawing)p_objBindable).UpdateDrawing();
		}

		private static void OnCircumferenceChanged(BindableObject p_objBindable, object p_objOldValue, object p_objNewValue)
		{
			((DCalcDrawing)p_objBindable).UpdateDrawing();
		}
	}
}
