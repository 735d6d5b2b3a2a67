/*
 * Shows one or two measurements on a modal page, each as a chart stacked in its own grid row and
 * as a column of formatted values. The constructor stores the measurements by index, then builds
 * the charts and value labels from them. The static helper then sets the hidden flags, whose
 * setters pass the chart type to UpdateChartVisibility, and pushes the page. Captions are
 * localized once during construction and again on culture changes while the page is shown.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using WELRINEX.Polux.Forms.Controls;
using WELRINEX.Polux.Forms.Converters;
using WELRINEX.Polux.Localization;
using WELRINEX.Polux.Measurement;
using Xamarin.Forms;

namespace WELRINEX.Polux.Forms
{
	public partial class pgeMeasurementDetail : ContentPage, INotifyPropertyChanged
	{
		/// <summary>
		/// Slot 0 holds the required measurement and slot 1 the optional second one; a null slot 1
		/// means a single-measurement page, which HasTwoMeasurements reports.
		/// </summary>
		PoluxMeasurement[] m_arpmMeasurement = new PoluxMeasurement[2];
		bool m_bIsScrewPowerHidden;
		bool m_bIsMoistureHidden;
		bool m_bIsForceHidden;
		bool m_bIsPinsPowerHidden;
		/// <summary>
		/// Indexed like the measurements; slot 1 stays null with one measurement, so loops over
		/// charts must stop at the count given by HasTwoMeasurements.
		/// </summary>
		PoluxChart[] m_arpcCharts = new PoluxChart[2];

		public bool HasTwoMeasurements
		{
			get { return m_arpmMeasurement[1] != null; }
		}

		public bool IsScrewPowerHidden
		{
			get { return m_bIsScrewPowerHidden; }
			set
			{
				// The guard makes assigning the current value a no-op; since the field starts
				// false, assigning false to a new page leaves the charts untouched.
				if (m_bIsScrewPowerHidden != value)
				{
					m_bIsScrewPowerHidden = value;
					UpdateChartVisibility(ChartTypes.ScrewPower);
				}
			}
		}

		public bool IsMoistureHidden
		{
			get { return m_bIsMoistureHidden; }
			set
			{
				if (m_bIsMoistureHidden != value)
				{
					m_bIsMoistureHidden = value;
					UpdateChartVisibility(ChartTypes.Moisture);
				}
			}
		}

		public bool IsForceHidden
		{
			get { return m_bIsForceHidden; }
			set
			{
				if (m_bIsForceHidden != value)
				{
					m_bIsForceHidden = value;
					UpdateChartVisibility(ChartTypes.Force);
				}
			}
		}

		public bool IsPinsPowerHidden
		{
			get { return m_bIsPinsPowerHidden; }
			set
			{
				if (m_bIsPinsPowerHidden != value)
				{
					m_bIsPinsPowerHidden = value;
					UpdateChartVisibility(ChartTypes.PinsPower);
				}
			}
		}

		/// <summary>
		/// The first measurement is read in FillValues, so it must not be null; leaving out the
		/// second builds a single chart and one value column.
		/// </summary>
		public pgeMeasurementDetail(PoluxMeasurement p_pmMeasurement1, PoluxMeasurement p_pmMeasurement2 = null)
		{
			InitializeComponent();

			m_arpmMeasurement[0] = p_pmMeasurement1;
			m_arpmMeasurement[1] = p_pmMeasurement2;

			m_cmdClose.Source = SVGResourceNameToImageSourceConverter.GetImageSource("Close");

			// Called once by hand so the captions are filled in the current language before the
			// page first appears. Later culture changes come through the event while it is shown.
			LocalStrings_CultureChanged(this, EventArgs.Empty);

			// The height is 300 when two charts share the grid and 400 when one is alone, so a
			// single measurement gives one 400-high chart in row 0.
			m_arpcCharts[0] = new PoluxChart() { Measurement = m_arpmMeasurement[0], HeightRequest = HasTwoMeasurements ? 300 : 400};
			FillValues(0);
			m_grdCharts.Children.Add(m_arpcCharts[0], 0, 0);
			if (HasTwoMeasurements)
			{
				// Only reached when there are two measurements, so this height is always 300 and
				// the chart goes to row 1.
				m_arpcCharts[1] = new PoluxChart() { Measurement = m_arpmMeasurement[1], HeightRequest = HasTwoMeasurements ? 300 : 400 };
				FillValues(1);
				m_grdCharts.Children.Add(m_arpcCharts[1], 0, 1);
			}

			BindingContext = this;
		}

		/// <summary>
		/// The flags are set after construction so the charts already exist when the setters reach
		/// them. Omitting the hidden types gives an empty array and changes no flags; passing
		/// ChartTypes.Force alone sets only IsForceHidden to true.
		/// </summary>
		public static async Task ShowModalDetailPageAsync(INavigation p_inContext, PoluxMeasurement p_pmMeasurement1, PoluxMeasurement p_pmMeasurement2 = null, params ChartTypes[] p_arctHidden)
		{
			pgeMeasurementDetail pgeDetail = new pgeMeasurementDetail(p_pmMeasurement1, p_pmMeasurement2);
			pgeDetail.IsForceHidden = ArrayContains(p_arctHidden, ChartTypes.Force);
			pgeDetail.IsMoistureHidden = ArrayContains(p_arctHidden, ChartTypes.Moisture);
			pgeDetail.IsPinsPowerHidden = ArrayContains(p_arctHidden, ChartTypes.PinsPower);
			pgeDetail.IsScrewPowerHidden = ArrayContains(p_arctHidden, ChartTypes.ScrewPower);

			await p_inContext.PushModalAsync(pgeDetail);
		}

		/// <summary>
		/// Covers only the chart slots that were filled, one or two; a type without a case leaves
		/// every chart unchanged.
		/// </summary>
		private void UpdateChartVisibility(ChartTypes p_ctTypeToRemove)
		{
			int nChartCount = HasTwoMeasurements ? 2 : 1;
			for (int i = 0; i < nChartCount; i++)
			{
				switch (p_ctTypeToRemove)
				{
					case ChartTypes.Force:
						m_arpcCharts[i].IsForceShown = false;
						break;
					case ChartTypes.Moisture:
						m_arpcCharts[i].IsMoistureShown = false;
						break;
					case ChartTypes.PinsPower:
						m_arpcCharts[i].IsPinsPowerShown = false;
						break;
					case ChartTypes.ScrewPower:
						m_arpcCharts[i].IsScrewPowerShown = false;
						break;
				}
			}
		}

		/// <summary>
		/// Measurement p_nIndex fills column p_nIndex + 1, so measurement 0 lands in column 1 and
		/// measurement 1 in column 2; rows 0 to 6 hold ID, time, tilt, screw power, force, moisture
		/// and pins power.
		/// </summary>
		private void FillValues(int p_nIndex)
		{
			Label lblMeasurementID = new Label() { Text = m_arpmMeasurement[p_nIndex].ID };
			// The same time is formatted twice: as a short date, then as a short time, both in the
			// current culture.
			Label lblTime = new Label() { Text = string.Format("{0:d} {0:t}", m_arpmMeasurement[p_nIndex].MeasurementTime) };
			Label lblTilt = new Label() { Text = string.Format("{0} °", m_arpmMeasurement[p_nIndex].Tilt) };
			Label lblScrew = new Label() { Text = string.Format("{0} W", m_arpmMeasurement[p_nIndex].ScrewPower) };
			Label lblForce = new Label() { Text = string.Format("{0} daN", m_arpmMeasurement[p_nIndex].FinalForce) };
			Label lblMoisture = new Label() { Text = string.Format("{0} %", m_arpmMeasurement[p_nIndex].Moisture) };
			Label lblPins = new Label() { Text = string.Format("{0}", m_arpmMeasurement[p_nIndex].PinsPower) };

			int nColumn = p_nIndex + 1;

			m_grdValues.Children.Add(lblMeasurementID, nColumn, 0);
			m_grdValues.Children.Add(lblTime, nColumn, 1);
			m_grdValues.Children.Add(lblTilt, nColumn, 2);
			m_grdValues.Children.Add(lblScrew, nColumn, 3);
			m_grdValues.Children.Add(lblForce, nColumn, 4);
			m_grdValues.Children.Add(lblMoisture, nColumn, 5);
			m_grdValues.Children.Add(lblPins, nColumn, 6);
		}

		/// <summary>
		/// Scans the array in order and returns true at the first element whose Equals matches the
		/// item; an empty array gives false.
		/// </summary>
		private static bool ArrayContains<T>(T[] p_artArray, T p_tItem)
		{
			foreach (T tItem in p_artArray)
			{
				if (tItem.Equals(p_tItem))
				{
					return true;
				}
			}

			return false;
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();
			// Released when the page disappears, so the static event does not keep a closed page.
			LocalStrings.CultureChanged += LocalStrings_CultureChanged;
		}

		protected override void OnDisappearing()
		{
			base.OnDisappearing();
			// Pairs with the subscription in OnAppearing, so each showing adds exactly one handler
			// and each hiding removes it.
			LocalStrings.CultureChanged -= LocalStrings_CultureChanged;
		}

		private void LocalStrings_CultureChanged(object sender, EventArgs e)
		{
			m_lblGraphTitle.Text = LocalStrings.GetString("pgeMeasurementDetail.GraphTitle");
			m_lblSummaryTitle.Text = LocalStrings.GetString("pgeMeasurementDetail.SummaryTitle");
			m_lblMeasurementID.Text = LocalStrings.GetString("pgeMeasurementDetail.ID");
			m_lblTime.Text = LocalStrings.GetString("pgeMeasurementDetail.Time");
			m_lblTilt.Text = LocalStrings.GetString("pgeMeasurementDetail.Tilt");
			m_lblScrew.Text = LocalStrings.GetString("pgeMeasurementDetail.ScrewPower");
			m_lblForce.Text = LocalStrings.GetString("pgeMeasurementDetail.Force");
			m_lblMoisture.Text = LocalStrings.GetString("pgeMeasurementDetail.Moisture");
			m_lblPinsPower.Text = LocalStrings.GetString("pgeMeasurementDetail.PinsPower");
		}

		private void OnCloseClicked(object sender, EventArgs e)
		{
			// Pops the top modal page from this page's navigation stack, which is this page when
			// it was opened through ShowModalDetailPageAsync.
			Navigation.PopModalAsync();
		}
	}
}
