using System;
using System.Linq;
using Xamarin.Forms;

namespace WELRINEX.Polux.Forms
{
    /// <summary>
    /// Business control that allows to display a sigma gauge colored with the indicator color.
    /// </summary>
    public class ctrlSigmaGauge : AbsoluteLayout
    {
        #region Variables
        /// <summary>
        /// Values above this and GreenSigma pin the marker to the right edge of the gauge.
        /// </summary>
        private const double MAX_VALUE = 60.0;

        /// <summary>
        /// A Boolean that indicates if an update of the value position is in progress.
        /// </summary>
        private volatile bool m_bIsUpdatingValuePosition = false;
        /// <summary>
        /// An Nullable-type Double value that contains the value of the OrangeSigma property.
        /// </summary>
        private Double? m_dOrangeSigma = null;
        /// <summary>
        /// An Nullable-type Double value that contains the value of the LightGreenSigma property.
        /// </summary>
        private Double? m_dLightGreenSigma = null;
        /// <summary>
        /// An Nullable-type Double value that contains the value of the GreenSigma property.
        /// </summary>
        private Double? m_dGreenSigma = null;
        /// <summary>
        /// An Nullable-type Double value that contains the value of the SigmaValue property.
        /// </summary>
        private Double? m_dValue = null;

        /// <summary>
        /// A BoxView control that contains the sigma gauge.
        /// </summary>
        private readonly BoxView m_bvRed = new BoxView()
        {
            BackgroundColor = pgePoluxCommunication.GetMaintenanceColor(PoluxResults.Red)
        };
        /// <summary>
        /// A BoxView control that contains the sigma gauge.
        /// </summary>
        private readonly BoxView m_bvOrange = new BoxView()
        {
            BackgroundColor = pgePoluxCommunication.GetMaintenanceColor(PoluxResults.Orange)
        };
        /// <summary>
        /// A BoxView control that contains the sigma gauge.
        /// </summary>
        private readonly BoxView m_bvLightGreen = new BoxView()
        {
            BackgroundColor = pgePoluxCommunication.GetMaintenanceColor(PoluxResults.LightGreen)
        };
        /// <summary>
        /// A BoxView control that contains the sigma gauge.
        /// </summary>
        private readonly BoxView m_bvGreen = new BoxView()
        {
            BackgroundColor = pgePoluxCommunication.GetMaintenanceColor(PoluxResults.Green)
        };
        /// <summary>
        /// A BoxView control that contains the marker that indicates where is the value of the gauge.
        /// </summary>
        private readonly BoxView m_bvMarker = new BoxView()
        {
            BackgroundColor = Color.Black,
            // Hidden until a value is set, as for a null value.
            IsVisible = false
        };

        #endregion

        #region Properties
        /// <summary>
        /// Gets or sets the value of the sigma gauge.
        /// </summary>
        public Double? Value
        {
            get
            {
                return (Double?)GetValue(ValueProperty);
            }
            set
            {
                SetValue(ValueProperty, value);
            }
        }
        /// <summary>
        /// Gets or sets the orange sigma.
        /// </summary>
        public Double? OrangeSigma
        {
            get
            {
                return (Double?)GetValue(OrangeSigmaProperty);
            }
            set
            {
                SetValue(OrangeSigmaProperty, value);
            }
        }
        /// <summary>
        /// Gets or sets the light green sigma.
        /// </summary>
        public Double? LightGreenSigma
        {
            get
            {
                return (Double?)GetValue(LightGreenSigmaProperty);
            }
            set
            {
                SetValue(LightGreenSigmaProperty, value);
            }
        }
        /// <summary>
        /// Gets or sets the green sigma.
        /// </summary>
        public Double? GreenSigma
        {
            get
            {
                return (Double?)GetValue(GreenSigmaProperty);
            }
            set
            {
                SetValue(GreenSigmaProperty, value);
            }
        }
        /// <summary>
        /// Gets or sets the marker width.
        /// </summary>
        public Double MarkerWidth
        {
            get
            {
                return (Double)GetValue(MarkerWidthProperty);
            }
            set
            {
                SetValue(MarkerWidthProperty, value);
            }
        }
        /// <summary>
        /// Gets or sets the gauge height.
        /// </summary>
        public Int32 GaugeHeight
        {
            get
            {
                return (Int32)GetValue(GaugeHeightProperty);
            }
            set
            {
                SetValue(GaugeHeightProperty, value);
            }
        }

        /// <summary>
        /// A Double value that contains the value of the MarkerWidth property.
        /// </summary>
        private Double m_dMarkerWidth = 3.0;
        /// <summary>
        /// An Int value that contains the value of the GaugeHeight property.
        /// </summary>
        private Int32 m_nGaugeHeight = 100;
        
        #endregion

        #region Constructors
        /// <summary>
        /// Standard constructor of the ctrlSigmaGauge class.
        /// </summary>
        public ctrlSigmaGauge()
        {
            // This keeps the marker and bands from drawing outside the control.
            IsClippedToBounds = true;

            HeightRequest = 20;

            Children.Add(m_bvRed);
            Children.Add(m_bvOrange);
            Children.Add(m_bvLightGreen);
            Children.Add(m_bvGreen);

            SetLayoutFlags(m_bvRed, AbsoluteLayoutFlags.All);
            SetLayoutFlags(m_bvOrange, AbsoluteLayoutFlags.All);
            SetLayoutFlags(m_bvLightGreen, AbsoluteLayoutFlags.All);
            SetLayoutFlags(m_bvGreen, AbsoluteLayoutFlags.All);

            // The bands are stacked and right-aligned: red covers the full width, and each later
            // band covers a shorter right part. Because children added later draw on top, each
            // quarter shows one colour, so the Children.Add order above matters.
            SetLayoutBounds(m_bvRed, new Rectangle(0, 0, 1, 1));
            SetLayoutBounds(m_bvOrange, new Rectangle(1, 0, 0.750, 1));
            SetLayoutBounds(m_bvLightGreen, new Rectangle(1, 0, 0.500, 1));
            SetLayoutBounds(m_bvGreen, new Rectangle(1, 0, 0.250, 1));

            // The bindable property still holds its default of 3.0 at this point.
            SetLayoutBounds(m_bvMarker, new Rectangle(0, 0, MarkerWidth, 1));
            // Width is not proportional, so MarkerWidth is in device units. With a proportional X,
            // 0 puts the marker flush left and 1 flush right, which keeps it inside the gauge.
            SetLayoutFlags(m_bvMarker, AbsoluteLayoutFlags.XProportional | AbsoluteLayoutFlags.YProportional | AbsoluteLayoutFlags.HeightProportional);
            // The marker is added last so it draws above all bands.
            Children.Add(m_bvMarker);

        }
		#endregion

		/// <summary>The backing store for the Value property.</summary>
		public static readonly BindableProperty ValueProperty = BindableProperty.Create("Value", typeof(Double?), typeof(ctrlSigmaGauge), default(Double?), BindingMode.TwoWay, null, OnValuePropertyChanged);
		private static void OnValuePropertyChanged(BindableObject p_objBindable, object p_objOldValue, object p_objNewValue)
		{
			ctrlSigmaGauge ctrl = (ctrlSigmaGauge)p_objBindable;
            Double? newValue = (Double?)p_objNewValue;

            // The cached field, not p_objOldValue, decides whether anything changed, so repeated
            // equal values do not redraw the marker.
            if (ctrl.m_dValue == null && newValue == null)
            {
                return;
            }
            if (ctrl.m_dValue != null && newValue != null && ctrl.m_dValue.Equals(newValue))
            {
                return;
            }

            ctrl.m_dValue = newValue;

            ctrl.UpdateValuePosition();
		}


        /// <summary>The backing store for the OrangeSigma property.</summary>
        public static readonly BindableProperty OrangeSigmaProperty = BindableProperty.Create("OrangeSigma", typeof(Double?), typeof(ctrlSigmaGauge), default(Double?), BindingMode.TwoWay, null, OnOrangeSigmaPropertyChanged);
        private static void OnOrangeSigmaPropertyChanged(BindableObject p_objBindable, object p_objOldValue, object p_objNewValue)
        {
            ctrlSigmaGauge ctrl = (ctrlSigmaGauge)p_objBindable;

            Double? newValue = null;
            if (p_objNewValue != null)
            {
                // A non-null boxed value is unboxed to Double here, then lifted to Double?.
                newValue = (Double)p_objNewValue;
            }

            if (ctrl.m_dOrangeSigma == null && newValue == null)
            {
                return;
            }
            if (ctrl.m_dOrangeSigma != null && newValue != null && ctrl.m_dOrangeSigma.Equals(newValue))
            {
                return;
            }

            ctrl.m_dOrangeSigma = newValue;

            ctrl.UpdateValuePosition();
        }

        public static readonly BindableProperty LightGreenSigmaProperty = BindableProperty.Create("LightGreenSigma", typeof(Double?), typeof(ctrlSigmaGauge), default(Double?), BindingMode.TwoWay, null, OnLightGreenSigmaPropertyChanged);
        private static void OnLightGreenSigmaPropertyChanged(BindableObject p_objBindable, object p_objOldValue, object p_objNewValue)
        {
            ctrlSigmaGauge ctrl = (ctrlSigmaGauge)p_objBindable;
            Double? newValue = (Double?)p_objNewValue;

            if (ctrl.m_dLightGreenSigma == null && newValue == null)
            {
                return;
            }
            if (ctrl.m_dLightGreenSigma != null && newValue != null && ctrl.m_dLightGreenSigma.Equals(newValue))
            {
                return;
            }

            ctrl.m_dLightGreenSigma = newValue;

            ctrl.UpdateValuePosition();
        }

        public static readonly BindableProperty GreenSigmaProperty = BindableProperty.Create("GreenSigma", typeof(Double?), typeof(ctrlSigmaGauge), default(Double?), BindingMode.TwoWay, null, OnGreenSigmaPropertyChanged);
        private static void OnGreenSigmaPropertyChanged(BindableObject p_objBindable, object p_objOldValue, object p_objNewValue)
        {
            ctrlSigmaGauge ctrl = (ctrlSigmaGauge)p_objBindable;
            Double? newValue = (Double?)p_objNewValue;

            if (ctrl.m_dGreenSigma == null && newValue == null)
            {
                return;
            }
            if (ctrl.m_dGreenSigma != null && newValue != null && ctrl.m_dGreenSigma.Equals(newValue))
            {
                return;
            }

            ctrl.m_dGreenSigma = newValue;

            ctrl.UpdateValuePosition();
        }

        public static readonly BindableProperty MarkerWidthProperty = BindableProperty.Create("MarkerWidth", typeof(Double), typeof(ctrlSigmaGauge), 3.0, BindingMode.TwoWay, null, OnMarkerWidthPropertyChanged);
        private static void OnMarkerWidthPropertyChanged(BindableObject p_objBindable, object p_objOldValue, object p_objNewValue)
        {
            ctrlSigmaGauge ctrl = (ctrlSigmaGauge)p_objBindable;
            Double newValue = (Double)p_objNewValue;

            if (ctrl.m_dMarkerWidth.Equals(newValue))
            {
                return;
            }

            ctrl.m_dMarkerWidth = newValue;

            ctrl.UpdateValuePosition();
        }

        public static readonly BindableProperty GaugeHeightProperty = BindableProperty.Create("GaugeHeight", typeof(Int32), typeof(ctrlSigmaGauge), 100, BindingMode.TwoWay, null, OnGaugeHeightPropertyChanged);
        private static void OnGaugeHeightPropertyChanged(BindableObject p_objBindable, object p_objOldValue, object p_objNewValue)
        {
            ctrlSigmaGauge ctrl = (ctrlSigmaGauge)p_objBindable;
            Int32 newValue = (Int32)p_objNewValue;

            // The constructor bounds equal the 100 % case, so only a real change needs to reset
            // the bands.
            if (ctrl.m_nGaugeHeight.Equals(newValue))
            {
                return;
            }

            ctrl.m_nGaugeHeight = newValue;

            // A percentage of the control height; for example, 60 gives 0.6, which is 12 of the 20
            // units requested in the constructor.
            Double dPercentage = newValue / (double)100;

            // A Y of 0.5 with proportional bounds centres each band vertically. The marker keeps a
            // height of 1, so it spans the full control height even when the bands are shorter.
            SetLayoutBounds(ctrl.m_bvRed,        new Rectangle(0, 0.5, 1, dPercentage));
            SetLayoutBounds(ctrl.m_bvOrange,     new Rectangle(1, 0.5, 0.750, dPercentage));
            SetLayoutBounds(ctrl.m_bvLightGreen, new Rectangle(1, 0.5, 0.500, dPercentage));
            SetLayoutBounds(ctrl.m_bvGreen,      new Rectangle(1, 0.5, 0.250, dPercentage));
        }

        #region Methods
        /// <summary>
        /// Updates the value position.
        /// </summary>
        private void UpdateValuePosition()
        {
            // A call that arrives while an update runs is dropped, not queued. Every exit path
            // below must clear the flag, or the marker would never move again.
            if (m_bIsUpdatingValuePosition)
            {
                return;
            }

            m_bIsUpdatingValuePosition = true;

            // A null value hides the marker, and the thresholds are not read.
            if (m_dValue == null)
            {
                m_bvMarker.IsVisible = false;

                m_bIsUpdatingValuePosition = false;
                return;
            }

            // Null thresholds fall back to 15, 30 and 45, which place the band edges at a quarter,
            // half and three quarters of MAX_VALUE.
            Double dOrangeSigma = OrangeSigma != null ? (Double)OrangeSigma : 15;
            Double dLightGreenSigma = LightGreenSigma != null ? (Double)LightGreenSigma : 30;
            Double dGreenSigma = GreenSigma != null ? (Double)GreenSigma : 45;

            double dPosition = 0;

            // Zero and negative values sit at the left edge.
            if (m_dValue <= 0)
            {
                dPosition = 0;
            }
            else if (m_dValue <= dOrangeSigma)
            {
                // With the default thresholds, a value of 15 lands at 0.25 and 7.5 at 0.125, so
                // the first quarter of the gauge, the red band, spans 0 to OrangeSigma.
                dPosition = (0.250 / dOrangeSigma) * (double)m_dValue;
            }
            else if (m_dValue <= dLightGreenSigma)
            {
                // With defaults, 22.5 gives 0.25 + 7.5 * (0.25 / 15) = 0.375. The marker only
                // moves rightwards as the value grows while 0 < OrangeSigma < LightGreenSigma <
                // GreenSigma holds.
                double dTransformFactor = 0.250 / (dLightGreenSigma - dOrangeSigma);
                double dTempValue = (double)m_dValue - dOrangeSigma;
                dPosition = 0.250 + dTempValue * dTransformFactor;
            }
            else if (m_dValue <= dGreenSigma)
            {
                // The light green band spans LightGreenSigma to GreenSigma. With defaults, 37.5
                // gives 0.5 + 7.5 * (0.25 / 15) = 0.625, and 45 gives 0.75.
                double dTransformFactor = 0.250 / (dGreenSigma - dLightGreenSigma);
                double dTempValue = (double)m_dValue - dLightGreenSigma;
                dPosition = 0.500 + dTempValue * dTransformFactor;
            }
            else if (m_dValue <= MAX_VALUE)
            {
                // The green band spans GreenSigma to MAX_VALUE. With defaults, 52.5 gives 0.75 +
                // 7.5 * (0.25 / 15) = 0.875.
                double dTransformFactor = 0.250 / (MAX_VALUE - dGreenSigma);
                double dTempValue = (double)m_dValue - dGreenSigma;
                dPosition = 0.750 + dTempValue * dTransformFactor;
            }
            else
            {
                dPosition = 1;
            }

            // MarkerWidth changes reach the marker only through here, so they have no visible
            // effect while Value is null.
            SetLayoutBounds(m_bvMarker, new Rectangle(dPosition, 0, this.MarkerWidth, 1));
            m_bvMarker.IsVisible = true;

            m_bIsUpdatingValuePosition = false;
        }
        #endregion
    }
}
