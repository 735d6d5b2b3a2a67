/*
 * Draws measurement curves with SkiaSharp on a canvas view. Each paint clears the surface, then
 * draws a time axis, a force axis on the left and a moisture axis on the right, each with its
 * title. It then draws the path of every series switched on in m_dicActiveCharts. DrawBackground
 * stores the four plot corners in fields that DrawMeasurePath then reads, so it has to run first
 * on every paint. Setting Measurement, changing an Is...Shown property or tapping a legend entry
 * changes state and then calls UpdateChart. UpdateChart only invalidates the surface, so the whole
 * picture is rebuilt in the paint handler.
 */
using WELRINEX.Polux.Forms.Converters;
using WELRINEX.Polux.Localization;
using WELRINEX.Polux.Measurement;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace WELRINEX.Polux.Forms.Controls
{
    //-----------------------------------------------------------
    /// <summary>
    /// Chart that draws the measurement curves with a legend to show or hide each of them.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PoluxChart : ContentView
    {
        #region Attributes

        /// <summary>
        /// Bindable so XAML can bind a measurement; the propertyChanged callback triggers a redraw
        /// whenever a new value is set.
        /// </summary>
        public static readonly BindableProperty MeasurementProperty = BindableProperty.Create("Measurement", typeof(PoluxMeasurement), typeof(PoluxChart), propertyChanged: MeasurementPropertyChanged);

        /// <summary>
        /// Plot area corners in canvas units, recomputed from the margins on each DrawBackground
        /// call and read by DrawMeasurePath when it maps samples to points.
        /// </summary>
        private SKPoint m_skpGraphTopLeft;
        private SKPoint m_skpGraphTopRight;
        private SKPoint m_skpGraphBottomLeft;
        private SKPoint m_skpGraphBottomRight;

        /// <summary>
        /// Series colours are Xamarin.Forms colours; DrawMeasurePath turns each into an SKColor by
        /// round-tripping through its hex string.
        /// </summary>
        private readonly Color m_cScrewColorPoint = PoluxMeasurement.ScrewChartColor;
        private readonly Color m_cMoistureColorPoint = PoluxMeasurement.MoistureChartColor;
        private readonly Color m_cForceColorPoint = PoluxMeasurement.ForceChartColor;
        private readonly Color m_cPinsPowerFillColorPoint = PoluxMeasurement.PinsPowerChartFillColor;

        /// <summary>
        /// The left and right margins of 70 leave room for the rotated axis titles and the tick
        /// labels outside the plot area; the bottom margin of 30 holds the time labels.
        /// </summary>
        private float m_fMarginsTop = 10;
        private float m_fMarginsBottom = 30;
        private float m_fMarginsLeft = 70;
        private float m_fMarginsRight = 70;
        /// <summary>
        /// Axis ranges: time runs 0 to 60 in steps of 10, force 0 to 500 in steps of 20, and
        /// moisture 0 to 180 in steps of 20. The loops cast the steps to int, so whole-number
        /// intervals are assumed.
        /// </summary>
        private float m_fSecondInterval = 10f;
        private float m_fSecondMax = 60f;
        private float m_fForceInterval = 20f;
        private float m_fForceMax = 500f;
        private float m_fMoistureInterval = 20f;
        private float m_fMoistureMax = 180f;

        private string m_strForceChart = LocalStrings.GetString("PoluxMeasurement.ChartForceTitle");
        private string m_strMoistureChart = LocalStrings.GetString("PoluxMeasurement.ChartMoistureTitle");

        /// <summary>
        /// One entry per ChartTypes value saying whether that series is drawn; the Is...Shown
        /// getters index it directly, so it must be filled before anything reads them.
        /// </summary>
        private Dictionary<ChartTypes, bool> m_dicActiveCharts = new Dictionary<ChartTypes, bool>();

        public bool IsForceShown
        {
            get
            {
                return m_dicActiveCharts[ChartTypes.Force];
            }

            set
            {
                // The setter stores the flag and then syncs the legend visibility and redraws
                // through ChangeChartVisibility; the other three Is...Shown properties follow the
                // same pattern.
                m_dicActiveCharts[ChartTypes.Force] = value;
                ChangeChartVisibility();
            }
        }

        public bool IsMoistureShown
        {
            get
            {
                return m_dicActiveCharts[ChartTypes.Moisture];
            }

            set
            {
                m_dicActiveCharts[ChartTypes.Moisture] = value;
                ChangeChartVisibility();
            }
        }

        public bool IsPinsPowerShown
        {
            get
            {
                return m_dicActiveCharts[ChartTypes.PinsPower];
            }

            set
            {
                m_dicActiveCharts[ChartTypes.PinsPower] = value;
                ChangeChartVisibility();
            }
        }

        public bool IsScrewPowerShown
        {
            get
            {
                return m_dicActiveCharts[ChartTypes.ScrewPower];
            }

            set
            {
                m_dicActiveCharts[ChartTypes.ScrewPower] = value;
                ChangeChartVisibility();
            }
        }

        public PoluxMeasurement Measurement
        {
            get
            {
                return (PoluxMeasurement)this.GetValue(MeasurementProperty);
            }

            set
            {
                this.SetValue(MeasurementProperty, value);
            }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="PoluxChart"/> class.
        /// </summary>
        public PoluxChart()
        {
            // The control is its own binding context, so the XAML bindings resolve against these
            // properties.
            BindingContext = this;

            // Every series starts visible, and the dictionary is filled before InitializeComponent
            // so any lookup made while the XAML loads finds its key.
            foreach (ChartTypes mtMeasure in Enum.GetValues(typeof(ChartTypes)))
            {
                m_dicActiveCharts.Add(mtMeasure, true);
            }   

            this.InitializeComponent();
        }

        public PoluxChart(PoluxMeasurement p_pmMeasure)
        {
            BindingContext = this;

            foreach (ChartTypes mtMeasure in Enum.GetValues(typeof(ChartTypes)))
            {
                m_dicActiveCharts.Add(mtMeasure, true);
            }

            this.InitializeComponent();
            // Set after InitializeComponent, since MeasurementPropertyChanged redraws m_scvChart.
            this.Measurement = p_pmMeasure;
        }

        #endregion

        #region Methods
        //---------------------------------------------------------------------
        /// <summary>
        /// Changes whether graphs are visible or invisible.
        /// </summary>
        private void ChangeChartVisibility()
        {
            // Shows or hides the four legend layouts to match the flags, then invalidates the
            // canvas so only the active series are painted.
            m_slForce.IsVisible = IsForceShown;
            m_slMoisture.IsVisible = IsMoistureShown;
            m_slPinsPower.IsVisible = IsPinsPowerShown;
            m_slScrewPower.IsVisible = IsScrewPowerShown;

            UpdateChart();
        }

        /// <summary>
        /// Refreshes the chart when the measurement changes.
        /// </summary>
        private static void MeasurementPropertyChanged(BindableObject p_boBindable, object p_oOldValue, object p_pNewValue)
        {
            (p_boBindable as PoluxChart).Measurement = p_pNewValue as PoluxMeasurement;
            (p_boBindable as PoluxChart).UpdateChart();
        }

        /// <summary>
        /// Updates the chart.
        /// </summary>
        private void UpdateChart()
        {
            // Only schedules a repaint; the drawing itself happens later in
            // SKCanvasView_PaintSurface.
            m_scvChart.InvalidateSurface();
        }

        //---------------------------------------------------------------------
        /// <summary>
        /// Draws the main chart.
        /// </summary>
        /// <param name="p_scCanvas"></param>
        /// <param name="p_skrBounds"></param>
        private void DrawBackground(SKCanvas p_scCanvas, SKRect p_skrBounds)
        {
            //Graph coordinates
            m_skpGraphTopLeft = new SKPoint(0 + m_fMarginsLeft, 0 + m_fMarginsTop);
            // Corners are taken from the canvas bounds minus the margins. For example, a 400 by
            // 300 canvas gives a plot from (70,10) to (330,270).
            m_skpGraphTopRight = new SKPoint(p_skrBounds.Right - m_fMarginsRight, 0 + m_fMarginsTop) ;
            m_skpGraphBottomLeft = new SKPoint(0 + m_fMarginsLeft, p_skrBounds.Bottom - m_fMarginsBottom);
            m_skpGraphBottomRight = new SKPoint(p_skrBounds.Right - m_fMarginsRight, p_skrBounds.Bottom - m_fMarginsBottom);

            // Theme diffing
            SKColor skGraphThemed = (Application.Current.RequestedTheme == OSAppTheme.Dark) ? SKColors.White : SKColors.Black;

            // Main axes and graph marks paint.
            using (SKPaint axisPaint = new SKPaint
                                       {
                                           Style = SKPaintStyle.Stroke,Color = skGraphThemed,
                                           IsAntialias = true,
                                           StrokeWidth = 2,
                                       })
            {
                // Each paint is cloned from the previous one and then adjusted, giving 2-unit
                // axes, 1-unit ticks, 0.5-unit gray grid lines, and 9-point labels with 12-point
                // centred titles.
                using (SKPaint markPaint = axisPaint.Clone())
                {
                    markPaint.StrokeWidth = 1;

                    //Lighter paints for marks that don't belong to the axes and text
                    using (SKPaint graphMarkPaint = markPaint.Clone())
                    {
                        graphMarkPaint.Color = SKColors.Gray;
                        graphMarkPaint.StrokeWidth = 0.5f;

                        using (SKPaint textPaint = new SKPaint
                        { Color = skGraphThemed, IsAntialias = true, TextSize = 9})
                        {
                            using (SKPaint titlePaint = textPaint.Clone())
                            {
                                titlePaint.TextSize = 12;
                                titlePaint.TextAlign = SKTextAlign.Center;

                                p_scCanvas.DrawLine(m_skpGraphBottomLeft, m_skpGraphBottomRight, axisPaint);

                                // Canvas units per second. With the corners above, (330 - 70) / 60
                                // ≈ 4.33, so the 30 s tick lands at x = 70 + 130 = 200.
                                float fIntervalFactor = (m_skpGraphBottomRight.X - m_fMarginsLeft) / m_fSecondMax;

                                textPaint.TextAlign = SKTextAlign.Center;

                                //Time axis.
                                for (int i = 0; i <= m_fSecondMax; i += (int)m_fSecondInterval)
                                {
                                    // Each time tick is 20 units long and centred on the bottom
                                    // axis. A gray grid line then runs from the axis up to the top
                                    // of the plot, and the label sits 2 units plus half a cap
                                    // height below the tick.
                                    float fConstant = 20;
                                    float fRealMeasurePoint = m_fMarginsLeft + (i * fIntervalFactor);

                                    SKPoint skpGraphBottomTop = new SKPoint(fRealMeasurePoint, m_skpGraphBottomRight.Y - (fConstant / 2));

                                    SKPoint skpGraphBottomBottom = new SKPoint(fRealMeasurePoint, m_skpGraphBottomRight.Y + (fConstant / 2));

                                    p_scCanvas.DrawLine(skpGraphBottomTop, skpGraphBottomBottom, markPaint);

                                    //Measure intercept
                                    SKPoint skpGridPointTop = new SKPoint(fRealMeasurePoint, m_skpGraphBottomRight.Y);
                                    SKPoint skpGridPointBottom = new SKPoint(fRealMeasurePoint, m_skpGraphTopRight.Y);

                                    p_scCanvas.DrawLine(skpGridPointTop, skpGridPointBottom, graphMarkPaint);

                                    float fCapTextConstant = textPaint.FontMetrics.CapHeight / 2;

                                    SKPoint skpTextDrawingPoint = skpGraphBottomBottom;
                                    skpTextDrawingPoint.Y += (fConstant / 2) + 2 + fCapTextConstant;

                                    p_scCanvas.DrawText(i.ToString(), skpTextDrawingPoint, textPaint);
                                }

                                //-----------------------------------------
                                //FORCE Y AXIS
                                p_scCanvas.DrawLine(m_skpGraphTopLeft, m_skpGraphBottomLeft, axisPaint);
                                // Alternates from tick to tick, starting unlabelled at 0. Odd
                                // ticks (20, 60, 100 … 500) get a 20-unit mark and a label, while
                                // even ones (0, 40, 80 …) get a 10-unit mark and no label.
                                bool boLabelledForceTick = false;

                                //Write the chart's name rotating the axis and then rotating it back
                                p_scCanvas.Save();
                                // The canvas is rotated about its centre, so the title has to be
                                // placed in rotated coordinates; fEdgeDistance is the distance from the
                                // rotated clip edge, and it puts the text 20 units in from the
                                // left edge of the canvas.
                                p_scCanvas.RotateDegrees(-90, p_skrBounds.Right / 2, p_skrBounds.Bottom / 2);
                                var rectRotatedBounds = p_scCanvas.LocalClipBounds;
                                var fRotatedBottom = rectRotatedBounds.Bottom;
                                var fEdgeDistance = p_skrBounds.Right - fRotatedBottom;
                                SKPoint skpUp = new SKPoint(p_skrBounds.Right / 2, -(fEdgeDistance - 20));
                                p_scCanvas.DrawText(m_strForceChart, skpUp, titlePaint);

                                p_scCanvas.Restore();

                                // The vertical scale for force is the plot height over 500. With a
                                // 260-unit tall plot that gives 0.52 units per step, so a value of
                                // 250 sits at y = 270 - 130 = 140.
                                float fAxisDiffY = m_skpGraphBottomLeft.Y - m_fMarginsTop;
                                float fIntervalFactorY = fAxisDiffY / m_fForceMax;

                                //Force axis measurements, top left axis.
                                textPaint.TextAlign = SKTextAlign.Right;

                                for (int i = 0; i <= m_fForceMax; i = i + (int)m_fForceInterval)
                                {
                                    float fRealIntervalPoint = (m_skpGraphBottomLeft.Y) - (i * fIntervalFactorY);
                                    // The flag is read before it is toggled at the end of the
                                    // loop, so the first tick at 0 is short.
                                    float fConstantLength = (boLabelledForceTick) ? 20 : 10;

                                    SKPoint skpGraphLeftLeft = new SKPoint(m_skpGraphBottomLeft.X - (fConstantLength / 2), fRealIntervalPoint);
                                    SKPoint skpGraphLeftRight = new SKPoint(m_skpGraphBottomLeft.X + (fConstantLength / 2), fRealIntervalPoint);

                                    p_scCanvas.DrawLine(skpGraphLeftLeft, skpGraphLeftRight, markPaint);

                                    //Mesaure intercept
                                    SKPoint skpGridPointLeft = new SKPoint(m_skpGraphTopLeft.X, fRealIntervalPoint);
                                    // Force grid lines run across the whole plot; the moisture
                                    // axis draws ticks only, so the horizontal grid always follows
                                    // the force scale.
                                    SKPoint skpGridPointRight = new SKPoint(m_skpGraphTopRight.X, fRealIntervalPoint);

                                    p_scCanvas.DrawLine(skpGridPointLeft, skpGridPointRight, graphMarkPaint);

                                    if (boLabelledForceTick)
                                    {
                                        float fCapTextConstant = textPaint.FontMetrics.CapHeight / 2;

                                        SKPoint skpTextDrawingPoint = skpGraphLeftLeft;
                                        skpTextDrawingPoint.Y += fCapTextConstant;
                                        // Right-aligned text ending 2 units left of the tick,
                                        // lowered by half the cap height so it is vertically
                                        // centred on the tick.
                                        skpTextDrawingPoint.X -= 2;

                                        p_scCanvas.DrawText(i.ToString(), skpTextDrawingPoint, textPaint);
                                    }

                                    boLabelledForceTick = boLabelledForceTick == false ? true : false;
                                }

                                //-----------------------------------------
                                //MOISTURE Y AXIS

                                p_scCanvas.DrawLine(m_skpGraphTopRight, m_skpGraphBottomRight, axisPaint);

                                //Write the chart's name rotating the axis and then rotating it back
                                p_scCanvas.Save();
                                // Rotating +90 about the same centre places the reused skpUp point
                                // mirrored through the canvas centre. The moisture title therefore
                                // lands the same distance in from the right edge as the force
                                // title does from the left.
                                p_scCanvas.RotateDegrees(90, p_skrBounds.Right / 2, p_skrBounds.Bottom / 2);
                                p_scCanvas.DrawText(m_strMoistureChart, skpUp, titlePaint);
                                p_scCanvas.Restore();

                                // Moisture uses its own scale of plot height over 180. With a
                                // 260-unit plot, 90 maps to y = 270 - 130 = 140, the same height
                                // as force 250.
                                float fIntervalFactorMoistureY = fAxisDiffY / m_fMoistureMax;

                                textPaint.TextAlign = SKTextAlign.Left;
                                for (int i = 0; i <= m_fMoistureMax; i = i + (int)m_fMoistureInterval)
                                {
                                    //Line prop
                                    float fConstantLength = 20;

                                    //Line DRAW
                                    float fRealIntervalPoint = (m_skpGraphBottomLeft.Y) - (i * fIntervalFactorMoistureY);
                                    // Every moisture tick is 20 units long, centred on the right
                                    // axis, and labelled; the label is left-aligned 2 units to the
                                    // right of the tick.
                                    SKPoint skpGraphRightLeft = new SKPoint(m_skpGraphBottomRight.X - (fConstantLength / 2), fRealIntervalPoint);
                                    SKPoint skpGraphRightRight = new SKPoint(m_skpGraphBottomRight.X + (fConstantLength / 2), fRealIntervalPoint);

                                    p_scCanvas.DrawLine(skpGraphRightLeft, skpGraphRightRight, markPaint);

                                    //Text props.
                                    float fCapTextConstant = textPaint.FontMetrics.CapHeight / 2;

                                    SKPoint skpTextDrawingPoint = skpGraphRightRight;
                                    skpTextDrawingPoint.Y += fCapTextConstant;
                                    skpTextDrawingPoint.X += 2;

                                    p_scCanvas.DrawText(i.ToString(), skpTextDrawingPoint, textPaint);
                                }
                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Draws the measure in the chart.
        /// </summary>
        /// <param name="p_scCanvas"></param>
        /// <param name="p_mtMeasureToDraw"></param>
        private void DrawMeasurePath(SKCanvas p_scCanvas, ChartTypes p_mtMeasureToDraw)
        {
            // Builds one path for the requested series from the current Measurement; the caller
            // must ensure Measurement is not null. The plot corners must already be set by
            // DrawBackground.
            using (SKPath measurePath = new SKPath())
            {
                //Path Properties
                using (SKPaint paint = new SKPaint
                {
                    Style = SKPaintStyle.Stroke,
                    IsAntialias = true,
                    PathEffect = SKPathEffect.CreateCorner(2)
                })
                using (SKPaint pinsPowerPaint = new SKPaint
                {
                    Style = SKPaintStyle.Fill,
                    Color = SKColor.Parse(m_cPinsPowerFillColorPoint.ToHex()),
                    IsAntialias = true
                })
                {
                    // The freshly created list is replaced by the series list in every case of the
                    // switch; the loop below only reads it.
                    List<int> liMeasuresToDraw = new List<int>();

                    switch (p_mtMeasureToDraw)
                    {
                        case ChartTypes.Force:
                            paint.Color = SKColor.Parse(m_cForceColorPoint.ToHex());
                            paint.StrokeWidth = 5;

                            liMeasuresToDraw = this.Measurement.SmoothForceValues;
                            break;
                        case ChartTypes.Moisture:
                            paint.Color = SKColor.Parse(m_cMoistureColorPoint.ToHex());
                            paint.StrokeWidth = 5;

                            liMeasuresToDraw = this.Measurement.SmoothMoistureValues;
                            break;
                        // Pins power keeps the paint's default colour and stroke, because it is
                        // only drawn through the pinsPowerPaint fill further down.
                        case ChartTypes.PinsPower:
                            liMeasuresToDraw = this.Measurement.SmoothPinsPowerValues;
                            break;
                        case ChartTypes.ScrewPower:
                            paint.Color = SKColor.Parse(m_cScrewColorPoint.ToHex());
                            // Screw power gets a thinner 2-unit line, while force and moisture use
                            // 5-unit lines.
                            paint.StrokeWidth = 2;

                            liMeasuresToDraw = this.Measurement.SmoothScrewPowerValues;
                            break;
                    }

                    bool boFirstPoint = true;
                    int iRange = liMeasuresToDraw.Count;

                    for (int i = 0; i < iRange; i++)
                    {
                        // By default the sample index is taken as seconds, so sample i is placed
                        // at i seconds on the time axis.
                        float fSeconds = Convert.ToSingle(i);
                        int iValueOfMeasureToDraw = liMeasuresToDraw[i];

                        // Same value as the plot height used for the axis scales in
                        // DrawBackground, so points match the tick positions.
                        float fTopOfY = m_skpGraphBottomLeft.Y - m_fMarginsTop;
                        if (p_mtMeasureToDraw == ChartTypes.ScrewPower)
                        {
                            // Screw power is stretched to span the full 60 s whatever its length.
                            // For example, 120 samples give 0.5 s each, so the last sample, 119,
                            // sits at 59.5 s.
                            float fSecondsPerSample = m_fSecondMax / liMeasuresToDraw.Count;
                            fSeconds = i * fSecondsPerSample;
                        }

                        float fSecondFactor = (m_skpGraphBottomRight.X - m_fMarginsLeft) / m_fSecondMax;
                        float fRealPointX = m_fMarginsLeft + (fSeconds * fSecondFactor);

                        // All series except moisture are scaled against the force range of 500;
                        // moisture is rescaled against 180 so it lines up with the right-hand
                        // axis.
                        float fStep = fTopOfY / m_fForceMax;
                        float fRealPointY = m_skpGraphBottomLeft.Y - (iValueOfMeasureToDraw * fStep);
                        if (p_mtMeasureToDraw == ChartTypes.Moisture)
                        {
                            float fMoistureStep = fTopOfY / m_fMoistureMax;
                            fRealPointY = m_skpGraphBottomLeft.Y - (iValueOfMeasureToDraw * fMoistureStep);
                        }

                        // The first sample starts the path with MoveTo, so the curve does not
                        // begin with a line from the origin.
                        if (boFirstPoint)
                        {
                            measurePath.MoveTo(fRealPointX, fRealPointY);
                            boFirstPoint = false;
                        }
                        else
                        {
                            measurePath.LineTo(fRealPointX, fRealPointY);
                        }

                        // After the last pins power sample the path drops straight down to the
                        // bottom axis, which forms the right edge of the filled area built below.
                        if (p_mtMeasureToDraw == ChartTypes.PinsPower && i == iRange - 1)
                        {
                            measurePath.LineTo(fRealPointX, m_skpGraphBottomRight.Y);
                        }
                    }

                    // Pins power is shown only as a fill; every other series is stroked. An empty
                    // list leaves the path empty, so nothing visible is drawn for it.
                    if (p_mtMeasureToDraw != ChartTypes.PinsPower)
                        p_scCanvas.DrawPath(measurePath, paint);

                    if (p_mtMeasureToDraw == ChartTypes.PinsPower && iRange > 0)
                    {
                        // The fill path copies the curve, goes along the bottom to the left axis
                        // and back up to the first sample, giving a closed area under the pins
                        // power curve; an empty list has no point 0 to return to, so nothing is filled.
                        using (SKPath fillPath = new SKPath(measurePath))
                        {
                            fillPath.LineTo(m_skpGraphBottomLeft);
                            fillPath.LineTo(measurePath.GetPoint(0));

                            p_scCanvas.DrawPath(fillPath, pinsPowerPaint);
                        }
                    }
                }
            }
        }

        //---------------------------------------------------------------------
        /// <summary>
        /// Chart draw event.
        /// </summary>
        private void SKCanvasView_PaintSurface(object sender, SKPaintSurfaceEventArgs e)
        {
            // Uses the canvas's own clip bounds as the drawing area, so all margins and corners
            // are in canvas units rather than view units.
            SKRect rectBounds = e.Surface.Canvas.LocalClipBounds;

            // Clearing to transparent first keeps the previous frame from showing through, since
            // every paint redraws everything.
            e.Surface.Canvas.Clear(SKColors.Transparent);

            DrawBackground(e.Surface.Canvas, rectBounds);

            // Axes are drawn even without a measurement; series are drawn in the dictionary's
            // enumeration order, so later series paint over earlier ones.
            if (this.Measurement != null)
            {
                foreach (var mtMeasure in m_dicActiveCharts)
                {
                    if (mtMeasure.Value == true)
                    {
                        DrawMeasurePath(e.Surface.Canvas, mtMeasure.Key);
                    }
                }
            }
        }

        /// <summary>
        /// Dynamic Legend press.
        /// </summary>
        private void TapGestureRecognizer_Tapped(object p_objSender, EventArgs p_eaArgs)
        {
            View oActualControl = p_objSender as View;
            // The legend entry's parent carries a Grid column index that is cast straight to
            // ChartTypes, so the legend columns must be laid out in the enum's value order.
            ChartTypes ctChartType = (ChartTypes)(int)oActualControl.Parent.GetValue(Grid.ColumnProperty);

            // Flips the flag directly rather than through an Is...Shown setter, so
            // ChangeChartVisibility is not run. The legend layout stays visible and only its
            // opacity changes.
            m_dicActiveCharts[ctChartType] = !m_dicActiveCharts[ctChartType];

            // Active series show a fully opaque legend entry, and hidden ones fade to a quarter
            // opacity.
            double dLegendOpacity = m_dicActiveCharts[ctChartType] ? 1 : 0.25;

            if (oActualControl.Parent is StackLayout) {
                (oActualControl.Parent as StackLayout).Opacity = dLegendOpacity;
            } else {
                // When the tapped view is not inside a StackLayout, the view itself is faded
                // instead of its parent.
                oActualControl.Opacity = dLegendOpacity;
            }
            

            // Redraws so the toggled series appears or disappears on the next paint.
            UpdateChart();
        }
        #endregion
    }
}
