/*
 * Renders one force measurement as a 250x250 PNG: a white background, a grey grid with labelled
 * axes, a centred title, and the smoothed force values as a thick line. The surface and paints are
 * static and are built on the first call, then reused by every later call and every instance, so
 * each call clears the canvas before drawing. DrawAxis picks the vertical scale from the largest
 * smoothed value and returns it, and the force line is scaled with that same maximum.
 */
using System.IO;
using System.Linq;
using SkiaSharp;
using WELRINEX.Polux.Communication;

namespace WELRINEX.Polux.Measurement
{
    public class ChartGenerator
    {
        private const int CHART_SIZE = 250;
        private const float CHART_LEFT = 25;
        private const float CHART_BOTTOM = 225;
        private const float CHART_WIDTH = 215;
        private const float CHART_HEIGHT = 200;
        private const float CHART_TITLE_POS = 15;
        private const string CHART_FONT_FAMILY = "sans-serif";

        private static SKPaint m_spTitle;
        private static SKPaint m_spYAxisValues;
        private static SKPaint m_spXAxisValues;
        private static SKPaint m_spAxis;
        private static SKPaint m_spForce;
        private static SKSurface m_sfBackground;

        public byte[] CreateMeasurementChart(PoluxMeasurement p_pmMeasurement, string p_strPoluxSerial = null)
        {
            // Must run before any drawing, because the paints and the surface stay null until the
            // first call.
            CreateChartBackground();

            m_sfBackground.Canvas.Clear(SKColors.White);

            float l_fMaxValue = DrawAxis(m_sfBackground, p_pmMeasurement);

            string l_strTitle = null;
            if (string.IsNullOrEmpty(p_strPoluxSerial))
                l_strTitle = p_pmMeasurement.ID;
            else
                l_strTitle = string.Format("{0} - {1}", p_strPoluxSerial, p_pmMeasurement.ID);

            using (SKPath l_spPath = new SKPath())
            {
                // The path spans the full canvas width at the title height, and the centre-aligned
                // paint puts the text in its middle.
                l_spPath.MoveTo(0, CHART_TITLE_POS);
                l_spPath.LineTo(m_sfBackground.Canvas.LocalClipBounds.Width, CHART_TITLE_POS);
                m_sfBackground.Canvas.DrawTextOnPath(l_strTitle, l_spPath, 0, 0, m_spTitle);
            }

            // 215 / 50 = 4.3 pixels per sample, so 50 values run from x = 25 to 235.7, and the
            // 43-pixel grid steps fall on every tenth sample.
            float l_fXStep = CHART_WIDTH / 50;
            float l_fCurrentX = CHART_LEFT;
            using (SKPath l_spPath = new SKPath())
            {
                // Starting at the origin adds a segment from zero up to the first sample.
                l_spPath.MoveTo(CHART_LEFT, CHART_BOTTOM);
                foreach (int l_nY in p_pmMeasurement.SmoothForceValues)
                {
                    // Scales against the axis maximum: with 250, each unit is 0.8 pixel, so a
                    // value of 125 lands at y = 225 - 100 = 125.
                    float l_fY = CHART_BOTTOM - CHART_HEIGHT / l_fMaxValue * l_nY;

                    l_spPath.LineTo(l_fCurrentX, l_fY);
                    l_fCurrentX += l_fXStep;
                }

                m_sfBackground.Canvas.DrawPath(l_spPath, m_spForce);
            }

            // The snapshot is encoded as PNG and copied into a managed array before the native
            // objects are disposed.
            using (SKImage l_sfSnapshot = m_sfBackground.Snapshot())
            {
                using (SKData l_sdImage = l_sfSnapshot.Encode(SKEncodedImageFormat.Png, 100))
                {
                    return l_sdImage.ToArray();
                }
            }
        }

        private void CreateChartBackground()
        {
            if (m_sfBackground != null)
                return;

            m_spTitle = new SKPaint { Color = SKColors.Black, IsAntialias = true, IsLinearText = true, TextAlign = SKTextAlign.Center, TextSize = 12, Typeface = SKTypeface.FromFamilyName(CHART_FONT_FAMILY, SKFontStyleWeight.Normal, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright) };
            m_spYAxisValues = new SKPaint { Color = SKColors.Black, IsAntialias = true, IsLinearText = true, TextAlign = SKTextAlign.Right, TextSize = 8, Typeface = SKTypeface.FromFamilyName(CHART_FONT_FAMILY) };
            m_spXAxisValues = (SKPaint)m_spYAxisValues.Clone();
            m_spXAxisValues.TextAlign = SKTextAlign.Center;
            m_spAxis = new SKPaint { Color = SKColors.LightGray, IsStroke = true, StrokeWidth = 1 };
            m_spForce = new SKPaint { Color = SKColor.Parse("4C8C00"), IsAntialias = true, IsStroke = true, StrokeWidth = 5 };

            m_sfBackground = SKSurface.Create(new SKImageInfo(CHART_SIZE, CHART_SIZE, SKImageInfo.PlatformColorType, SKAlphaType.Premul));
        }

        private int DrawAxis(SKSurface p_sfSurface, PoluxMeasurement p_pmMeasurement)
        {
            // Max throws InvalidOperationException when there are no smoothed values.
            int l_nYMax = p_pmMeasurement.SmoothForceValues.Max();
            
            // The scale is 0..250 unless a value exceeds 240. Then 10 is added as headroom and the
            // sum is rounded up to a multiple of 25: 263 gives 273, which becomes 275.
            int l_nMaxValue = CHART_SIZE;
            if (l_nYMax > 240)
            {
                l_nMaxValue = l_nYMax + 10;
                int l_nRemainder = l_nMaxValue % 25 == 0 ? 0 : 1;
                l_nMaxValue = (l_nMaxValue / 25 + l_nRemainder) * 25;
            }

            float l_fCurrentY = CHART_BOTTOM;
            // The maximum is always a multiple of 25, so this division is exact; for 250 the
            // gridlines are 200 / 10 = 20 pixels apart.
            float l_fYAxisStep = CHART_HEIGHT / (l_nMaxValue / 25);
            for (int i = 0; i <= l_nMaxValue; i += 25)
            {
                p_sfSurface.Canvas.DrawLine(CHART_LEFT, l_fCurrentY, 240, l_fCurrentY, m_spAxis);

                using (SKPath l_spPath = new SKPath())
                {
                    l_spPath.MoveTo(5, l_fCurrentY);
                    l_spPath.LineTo(20, l_fCurrentY);
                    // Labels are right-aligned on a short path ending at x = 20, just left of the
                    // plot, and shifted 4 pixels down onto the gridline.
                    p_sfSurface.Canvas.DrawTextOnPath(i.ToString(), l_spPath, 0, 4, m_spYAxisValues);
                }

                l_fCurrentY -= l_fYAxisStep;
            }

            float l_fCurrentX = CHART_LEFT;
            l_fYAxisStep = 43; // Should be 50, but 215 / 5 = 43 ...
            const int l_nXMaxValue = 50;
            for (int i = 0; i <= l_nXMaxValue; i += 10)
            {
                // Short tick from the plot bottom down to y = 233, with its label centred below at
                // y = 245.
                p_sfSurface.Canvas.DrawLine(l_fCurrentX, CHART_BOTTOM, l_fCurrentX, 233, m_spAxis);

                using (SKPath l_spPath = new SKPath())
                {
                    l_spPath.MoveTo(l_fCurrentX - 10, 245);
                    l_spPath.LineTo(l_fCurrentX + 10, 245);
                    p_sfSurface.Canvas.DrawTextOnPath(i.ToString(), l_spPath, 0, 0, m_spXAxisValues);
                }

                l_fCurrentX += l_fYAxisStep;
            }

            return l_nMaxValue;
        }
    }
}
