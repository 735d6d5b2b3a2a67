/*
 * StackLayout that shows one numbered measurement of the Inspection in its BindingContext. It has
 * a title header with a detail button, a gray separator, a four-row grid of force, moisture, sigma
 * and analysis values, and a sigma gauge. Setting MeasurementIndex chooses which numbered
 * view-model properties the labels and gauge bind to. The constructor subscribes to the static
 * Customer.CustomerChanged event and to UnitsConverter.Current.PropertyChanged. On either,
 * UpdateDisplay shows or collapses the sigma row and refreshes its units label. The detail button
 * opens a modal page for the matching Inspection measurement.
 */
using System;
using System.Linq;
using BralaDex.Models;
using Xamarin.Forms;
using WELRINEX.Polux;
using WELRINEX.Polux.Forms;
using BralaDex.Views.Converters;

namespace BralaDex.Views.Controls
{
    class MeasurementResult : StackLayout
    {
        private int? m_nMeasurementIndex = null;
        private Grid m_grdData;
        /// <summary>
        /// Zero-based index of the shown measurement; the bound property names are one-based. Index
        /// 2 binds Measurement3ID, Force3, Moisture3, DisplaySigma3, Analysis3 and Sigma3.
        /// </summary>
        public int? MeasurementIndex
        {
            get { return m_nMeasurementIndex; }
            set
            {
                // Re-setting the same index skips rebinding; otherwise SetBinding replaces the
                // previous binding of each target property.
                if (m_nMeasurementIndex == value)
                    return;
                m_nMeasurementIndex = value;
                // Reading Value requires a non-null index here.
                int iMeasurement = m_nMeasurementIndex.Value + 1;

                m_lblTitle.SetBinding(Label.TextProperty, String.Format(System.Globalization.CultureInfo.InvariantCulture, "Measurement{0}ID", iMeasurement));

                string strForceBindingName = String.Format(System.Globalization.CultureInfo.InvariantCulture, "Force{0}", iMeasurement);
                string strMoistureBindingName = String.Format(System.Globalization.CultureInfo.InvariantCulture, "Moisture{0}", iMeasurement);
                string strDisplaySigmaBindingName = String.Format(System.Globalization.CultureInfo.InvariantCulture, "DisplaySigma{0}", iMeasurement);
                string strAnalysisBindingName = String.Format(System.Globalization.CultureInfo.InvariantCulture, "Analysis{0}", iMeasurement);

                // The D specifier prints integral values as plain digits, with no decimals or
                // group separators.
                m_lblForceValue.SetBinding(Label.TextProperty, new Binding() { Path = strForceBindingName, StringFormat = "{0:D}" });
                m_lblMoistureValue.SetBinding(Label.TextProperty, new Binding() { Path = strMoistureBindingName, StringFormat = "{0:D}" });
                m_lblSigmaValue.SetBinding(Label.TextProperty, strDisplaySigmaBindingName);
                m_lblAnalysisValue.SetBinding(Label.TextProperty, strAnalysisBindingName);

                // The three gauge thresholds bind to unnumbered properties, so all measurements on
                // one inspection share them; only the gauge Value below is per-measurement.
                m_ctrlSigmaGauge.SetBinding(ctrlSigmaGauge.OrangeSigmaProperty, "OrangeSigma");
                m_ctrlSigmaGauge.SetBinding(ctrlSigmaGauge.LightGreenSigmaProperty, "LightGreenSigma");
                m_ctrlSigmaGauge.SetBinding(ctrlSigmaGauge.GreenSigmaProperty, "GreenSigma");

                string strSigmaBindingName = String.Format(System.Globalization.CultureInfo.InvariantCulture, "Sigma{0}", iMeasurement);
                m_ctrlSigmaGauge.SetBinding(ctrlSigmaGauge.ValueProperty, strSigmaBindingName);

            }

        }
        private Label m_lblTitle = new Label() { };
        private Label m_lblForceValue = new Label() { };
        private Label m_lblMoistureValue = new Label() { };
        private Label m_lblSigmaValue = new Label() { };
        private Label m_lblSigmaUnits = new Label() { };
        private Label m_lblAnalysisValue = new Label() { };
        private ctrlSigmaGauge m_ctrlSigmaGauge = new ctrlSigmaGauge() { };

        public MeasurementResult()
        {

            AbsoluteLayout layoutHeader = new AbsoluteLayout() { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.Center };
            m_lblTitle.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
            m_lblTitle.HorizontalOptions = LayoutOptions.Center;
            m_lblTitle.VerticalOptions = LayoutOptions.Center;
            AbsoluteLayout.SetLayoutFlags(m_lblTitle, AbsoluteLayoutFlags.All);
            // With all flags proportional, bounds (0.5, 0, 1, 1) make the title span the whole
            // header, so its centre options centre it across the full width.
            AbsoluteLayout.SetLayoutBounds(m_lblTitle, new Rectangle(0.5, 0, 1, 1));

            layoutHeader.Children.Add(m_lblTitle);
            ImageButton imgbtnDetail = new ImageButton()
            {
                HeightRequest = 25,
                Command = new Command(ShowDetail),
                VerticalOptions = LayoutOptions.Center,
                Source = SVGResourceNameToImageSourceConverter.GetImageSource("MeasurementDetail", 25),
            };
            AbsoluteLayout.SetLayoutFlags(imgbtnDetail, AbsoluteLayoutFlags.PositionProportional);
            // Position (1, 0) pins the button to the top-right corner, and a size of -1 lets it
            // take its own measured size, so it overlaps the title's area.
            AbsoluteLayout.SetLayoutBounds(imgbtnDetail, new Rectangle(1, 0, -1, -1));
            layoutHeader.Children.Add(imgbtnDetail);

            
            double dFontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label));

            m_lblForceValue.HorizontalOptions = LayoutOptions.EndAndExpand;
            m_lblForceValue.HorizontalTextAlignment = TextAlignment.End;
            m_lblForceValue.FontSize = dFontSize;
            m_lblMoistureValue.HorizontalOptions = LayoutOptions.EndAndExpand;
            m_lblMoistureValue.HorizontalTextAlignment = TextAlignment.End;
            m_lblMoistureValue.FontSize = dFontSize;
            m_lblSigmaValue.HorizontalOptions = LayoutOptions.EndAndExpand;
            m_lblSigmaValue.HorizontalTextAlignment = TextAlignment.End;
            m_lblSigmaValue.FontSize = dFontSize;
            m_lblSigmaUnits.FontSize = dFontSize;
            m_lblAnalysisValue.HorizontalOptions = LayoutOptions.EndAndExpand;
            m_lblAnalysisValue.HorizontalTextAlignment = TextAlignment.End;
            m_lblAnalysisValue.FontSize = dFontSize;
            m_grdData = new Grid();
            m_grdData.ColumnDefinitions.Add(new ColumnDefinition());
            // Column 0 takes the remaining width for captions; columns 1 and 2 size to fit the
            // values and their units.
            m_grdData.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            m_grdData.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            m_grdData.RowDefinitions.Add(new RowDefinition());
            m_grdData.RowDefinitions.Add(new RowDefinition());
            m_grdData.RowDefinitions.Add(new RowDefinition());
            // Rows are, in order, force, moisture, sigma and analysis; UpdateDisplay addresses the
            // sigma row by index 2, so reordering rows must keep that index in step.
            m_grdData.RowDefinitions.Add(new RowDefinition());

            m_grdData.Children.Add(new Label()
            {
                Text = Properties.Resources.MeasurementResultForce,
                FontSize = dFontSize
            }, 0, 0);
            m_grdData.Children.Add(m_lblForceValue, 1, 0);

            m_grdData.Children.Add(new Label()
            {
                Text = Properties.Resources.MeasurementResultMoisture,
                FontSize = dFontSize
            }, 0, 1);
            m_grdData.Children.Add(m_lblMoistureValue, 1, 1);
            // Moisture has a fixed percent sign, while sigma gets m_lblSigmaUnits, whose text
            // follows the current units converter.
            m_grdData.Children.Add(new Label()
            {
                Text = "%",
                FontSize = dFontSize
            }, 2, 1);

            m_grdData.Children.Add(new Label()
            {
                Text = Properties.Resources.MeasurementResultSigma,
                FontSize = dFontSize
            }, 0, 2);
            m_grdData.Children.Add(m_lblSigmaValue, 1, 2);
            m_grdData.Children.Add(m_lblSigmaUnits, 2, 2);

            m_grdData.Children.Add(new Label()
            {
                Text = Properties.Resources.MeasurementResultAnalysis,
                FontSize = dFontSize
            }, 0, 3);
            m_grdData.Children.Add(m_lblAnalysisValue, 1, 3);

            m_ctrlSigmaGauge.HeightRequest = 6;
            m_ctrlSigmaGauge.GaugeHeight = 33;
            m_ctrlSigmaGauge.MarkerWidth = 2.0;

            this.HorizontalOptions = LayoutOptions.FillAndExpand;

            this.Children.Add(layoutHeader);
            this.Children.Add(new BoxView() { HeightRequest = 1, HorizontalOptions = LayoutOptions.FillAndExpand, BackgroundColor = Color.Gray });
            this.Children.Add(m_grdData);
            this.Children.Add(m_ctrlSigmaGauge);

            Models.Customer.CustomerChanged += Customer_CustomerChanged;
            UnitsConverter.Current.PropertyChanged += CurrentUnitsConverter_PropertyChanged;
            // Called once here so a new instance starts in the right state; it reads
            // Customer.Current and UnitsConverter.Current, so both must exist before any instance
            // is built.
            UpdateDisplay();
        }

        private void UpdateDisplay()
        {
            // Only multivariate calculations show the sigma row. Otherwise its height is set to
            // zero, which hides the row while its labels stay in the grid.
            if (Customer.Current.IsMultivariateCalculation)
            {

                m_grdData.RowDefinitions[2].Height = new GridLength(1, GridUnitType.Auto);
            }
            else
            {
                m_grdData.RowDefinitions[2].Height = new GridLength(0);
            }
            m_lblSigmaUnits.Text = UnitsConverter.Current.StrengthUnits;
        }

        private void CurrentUnitsConverter_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Refreshes on every property change of the converter, whatever its name, because the
            // event's property name is not checked.
            UpdateDisplay();
        }

        private void Customer_CustomerChanged(object sender, EventArgs e)
        {
            UpdateDisplay();

        }

        void ShowDetail()
        {
            // The BindingContext must be an Inspection; the same context supplies the bindings set
            // in MeasurementIndex.
            Inspection insp = BindingContext as Inspection;
            WELRINEX.Polux.Measurement.PoluxMeasurement meas = null;
            // Indexes 0 to 3 map to Measurement1 to Measurement4. Any other value, including null,
            // leaves meas null, and null is passed on to the detail page.
            switch (m_nMeasurementIndex)
            {
                case 0:
                    meas = insp.Measurement1;
                    break;
                case 1:
                    meas = insp.Measurement2;
                    break;
                case 2:
                    meas = insp.Measurement3;
                    break;
                case 3:
                    meas = insp.Measurement4;
                    break;
            }

            // Only the Force chart type is requested for the detail page.
            WELRINEX.Polux.Forms.pgeMeasurementDetail.ShowModalDetailPageAsync(this.Navigation, meas, null, new ChartTypes[] { ChartTypes.Force });


        }


    }
}
