/*
 * An image control that works as a toggle for one result type. Tapping it writes its ResultType
 * into the two-way ResultValue, or writes Undefined if it is already selected. ResultType also
 * sets the background tint. Both property-change handlers recompute the private selected flag and
 * reload the SVG icon, which uses an inverted variant on dark tints and is only built once
 * HeightRequest is positive.
 */
using System;
using WELRINEX.Polux;
using WELRINEX.Polux.Forms;
using BralaDex.Views.Converters;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BralaDex.Views.Controls {

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SelectResult : Image {

        /// <summary>
        /// TwoWay, so the value set by a tap flows back to the binding source; each change runs
        /// ResultValueChanged.
        /// </summary>
        public static readonly BindableProperty ResultValueProperty = BindableProperty.Create("ResultValue",
            typeof(PoluxResults), typeof(SelectResult), PoluxResults.Undefined, BindingMode.TwoWay,
            propertyChanged: ResultValueChanged);
        /// <summary>
        /// Each change runs ResultTypeChanged, which sets the tint and recomputes selection.
        /// </summary>
        public static readonly BindableProperty ResultTypeProperty = BindableProperty.Create("ResultType",
            typeof(PoluxResults), typeof(SelectResult), PoluxResults.Undefined, BindingMode.OneWay,
            propertyChanged: ResultTypeChanged);

        public PoluxResults ResultType {
            get => (PoluxResults)GetValue(ResultTypeProperty);
            set => SetValue(ResultTypeProperty, value);
        }

        public PoluxResults ResultValue {
            get => (PoluxResults)GetValue(ResultValueProperty);
            set => SetValue(ResultValueProperty, value);
        }

        /// <summary>
        /// True when ResultValue equals ResultType; set by both change handlers and read by
        /// UpdateAppearance and Image_Tapped.
        /// </summary>
        private bool m_bIsSelected;

        public SelectResult() {
            InitializeComponent();

            // Nothing is loaded here unless HeightRequest is already positive; a later property
            // change reloads the icon.
            UpdateAppearance();
        }

        private void UpdateAppearance() {
            // HeightRequest is the size the SVG is rendered at, so without a positive height no
            // image is made.
            if (HeightRequest <= 0) {
                return;
            }
            var source = m_bIsSelected ? "ResultChecked" : "ResultUnchecked";
            // A luminosity under 0.25, such as a dark tint, selects the inverted resource name.
            if (BackgroundColor.Luminosity < 0.25) {
                source += SVGResourceNameToImageSourceConverter.InvertString;
            }
            Source = SVGResourceNameToImageSourceConverter.GetImageSource(source, HeightRequest);
        }

        private void Image_Tapped(object p_objSender, EventArgs p_eaArgs) {
            // A second tap clears the result to Undefined.
            if (m_bIsSelected) {
                ResultValue = PoluxResults.Undefined;
            } else {
                // Selecting writes this control's own type; ResultValueChanged then marks it
                // selected.
                ResultValue = ResultType;
            }
        }

        private static void ResultTypeChanged(BindableObject p_boBindable, object p_objOldValue, object p_objNewValue) {
            var image = p_boBindable as SelectResult;
            // Each of the five listed results gets its maintenance color; any other value,
            // including Undefined, gives a transparent background.
            switch ((PoluxResults)p_objNewValue) {
                case PoluxResults.Black:
                    image.BackgroundColor = pgePoluxCommunication.GetMaintenanceColor(PoluxResults.Black);
                    break;
                case PoluxResults.Red:
                    image.BackgroundColor = pgePoluxCommunication.GetMaintenanceColor(PoluxResults.Red);
                    break;
                case PoluxResults.Orange:
                    image.BackgroundColor = pgePoluxCommunication.GetMaintenanceColor(PoluxResults.Orange);
                    break;
                case PoluxResults.LightGreen:
                    image.BackgroundColor = pgePoluxCommunication.GetMaintenanceColor(PoluxResults.LightGreen);
                    break;
                case PoluxResults.Green:
                    image.BackgroundColor = pgePoluxCommunication.GetMaintenanceColor(PoluxResults.Green);
                    break;
                default:
                    image.BackgroundColor = Color.Transparent;
                    break;
            }
            // The checked state follows the new type, and a new tint can change the
            // inverted/normal choice, so the icon is reloaded.
            image.m_bIsSelected = image.ResultValue == (PoluxResults)p_objNewValue;
            image.UpdateAppearance();
        }

        private static void ResultValueChanged(BindableObject p_boBindable, object p_objOldValue, object p_objNewValue) {
            var image = p_boBindable as SelectResult;
            // The cast yields null for a value that is not a PoluxResults, and null never equals
            // ResultType, so the control ends up deselected.
            var newResult = p_objNewValue as PoluxResults?;
            var selected = image.ResultType == newResult;
            // When the selection is unchanged, the image source is not rebuilt.
            if (image.m_bIsSelected == selected) {
                return;
            }
            image.m_bIsSelected = selected;
            image.UpdateAppearance();
        }

    }
}
