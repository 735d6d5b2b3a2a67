/*
 * Draws a background picture scaled to fit its container while keeping its aspect ratio, and
 * overlays two groups anchored to it: one marked "1 + 2" low on the picture and one marked "3 + 4"
 * high on it. Each group is either a plain generic label or a stack of two rows, and each row
 * holds a measurement ID label and a success or failure icon. Bindable properties drive
 * everything: IsShowOnlyGeneric swaps the labels for the rows, the four ID properties set the row
 * texts, and the four success flags swap the icons. The property callbacks index into lists that
 * the constructor fills, where indexes 0 to 3 match measurements 1 to 4.
 */
using System.Collections.Generic;
using BralaDex.Views.Converters;

using Xamarin.Forms;

namespace BralaDex.Views.Controls
{
    internal class PoleMeasurementsLayout : RelativeLayout
    {
        #region Static members
        /// <summary>
        /// Used as the background's height divided by its width; the two size methods compare the
        /// container against it to decide which side limits the picture.
        /// </summary>
        private const double SVG_BACKGROUD_H_ON_W = 0.7142857142857143;
        /// <summary>
        /// Fractions of the background's height, measured from its top, at which the vertical
        /// centres of the "1 + 2" group and the "3 + 4" group sit; 0.77 puts 1 + 2 near the bottom
        /// and 0.22 puts 3 + 4 near the top.
        /// </summary>
        private const double POSITION_12 = 0.77;
        private const double POSITION_34 = 0.22;
        /// <summary>
        /// Fraction of the background's width, from its left edge, where both groups start; their
        /// left edges line up at this point rather than being centred on it.
        /// </summary>
        private const double H_POSITION = 0.52;
        #endregion

        #region Properties

        /// <summary>
        /// Defaults to true, matching the constructor, which leaves the generic labels visible and
        /// the result stacks hidden; the callback only runs on a change, so nothing else sets up
        /// this starting state.
        /// </summary>
        public static readonly BindableProperty IsShowOnlyGenericProperty = BindableProperty.Create(nameof(IsShowOnlyGeneric), typeof(bool), typeof(PoleMeasurementsLayout), defaultValue: true, propertyChanged: OnIsShowOnlyGenericPropertyChanged);
        public bool IsShowOnlyGeneric
        {
            get => (bool)GetValue(IsShowOnlyGenericProperty);
            set => SetValue(IsShowOnlyGenericProperty, value);
        }

        /// <summary>
        /// Text for the first row's ID label at index 0; the other three ID properties work the
        /// same way with indexes 1 to 3. Until one is set, its row keeps the placeholder text from
        /// the constructor.
        /// </summary>
        public static readonly BindableProperty Meas1IDProperty = BindableProperty.Create(nameof(Meas1ID), typeof(string), typeof(PoleMeasurementsLayout), propertyChanged: OnMeas1IDPropertyChanged);
        public string Meas1ID
        {
            get => (string)GetValue(Meas1IDProperty);
            set => SetValue(Meas1IDProperty, value);
        }

        public static readonly BindableProperty Meas2IDProperty = BindableProperty.Create(nameof(Meas2ID), typeof(string), typeof(PoleMeasurementsLayout), propertyChanged: OnMeas2IDPropertyChanged);
        public string Meas2ID
        {
            get => (string)GetValue(Meas2IDProperty);
            set => SetValue(Meas2IDProperty, value);
        }

        public static readonly BindableProperty Meas3IDProperty = BindableProperty.Create(nameof(Meas3ID), typeof(string), typeof(PoleMeasurementsLayout), propertyChanged:OnMeas3IDPropertyChanged);
        public string Meas3ID
        {
            get => (string)GetValue(Meas3IDProperty);
            set => SetValue(Meas3IDProperty, value);
        }

        public static readonly BindableProperty Meas4IDProperty = BindableProperty.Create(nameof(Meas4ID), typeof(string), typeof(PoleMeasurementsLayout), propertyChanged: OnMeas4IDPropertyChanged);
        public string Meas4ID
        {
            get => (string)GetValue(Meas4IDProperty);
            set => SetValue(Meas4IDProperty, value);
        }

        /// <summary>
        /// Defaults to false, matching the constructor, which starts every row showing the failure
        /// icon; the other three success flags work the same way.
        /// </summary>
        public static readonly BindableProperty Meas1SucceedProperty = BindableProperty.Create(nameof(Meas1Succeed), typeof(bool), typeof(PoleMeasurementsLayout), defaultValue: false, propertyChanged: OnMeas1SucceedPropertyChanged);
        public bool Meas1Succeed
        {
            get => (bool)GetValue(Meas1SucceedProperty);
            set => SetValue(Meas1SucceedProperty, value);
        }

        public static readonly BindableProperty Meas2SucceedProperty = BindableProperty.Create(nameof(Meas2Succeed), typeof(bool), typeof(PoleMeasurementsLayout), defaultValue: false, propertyChanged: OnMeas2SucceedPropertyChanged);
        public bool Meas2Succeed
        {
            get => (bool)GetValue(Meas2SucceedProperty);
            set => SetValue(Meas2SucceedProperty, value);
        }

        public static readonly BindableProperty Meas3SucceedProperty = BindableProperty.Create(nameof(Meas3Succeed), typeof(bool), typeof(PoleMeasurementsLayout), defaultValue: false, propertyChanged: OnMeas3SucceedPropertyChanged);
        public bool Meas3Succeed
        {
            get => (bool)GetValue(Meas3SucceedProperty);
            set => SetValue(Meas3SucceedProperty, value);
        }

        public static readonly BindableProperty Meas4SucceedProperty = BindableProperty.Create(nameof(Meas4Succeed), typeof(bool), typeof(PoleMeasurementsLayout), defaultValue: false, propertyChanged: OnMeas4SucceedPropertyChanged);
        public bool Meas4Succeed
        {
            get => (bool)GetValue(Meas4SucceedProperty);
            set => SetValue(Meas4SucceedProperty, value);
        }


        /// <summary>
        /// Parallel lists with one entry per measurement, filled once by the constructor in loop
        /// order, so index n refers to measurement n + 1 in all three lists.
        /// </summary>
        private List<Label> m_arlblMeasIDs = new List<Label>();
        private List<ImageButton> m_arsvgResultsSucceed = new List<ImageButton>();
        private List<ImageButton> m_arsvgResultsFailed = new List<ImageButton>();

        #endregion

        /// <summary>
        /// Kept as fields so the IsShowOnlyGeneric callback can flip their visibility and the
        /// position constraints can measure them.
        /// </summary>
        private Label m_lblGeneric12;
        private Label m_lblGeneric34;
        private StackLayout m_slResult12;
        private StackLayout m_slResult34;

        public PoleMeasurementsLayout()
        {
            // Background picture; its four constraints centre it in this layout at the size given
            // by GetImageWidth and GetImageHeight, and every other child is positioned relative to
            // it.
            ImageButton svgBackground = new ImageButton { Source = SVGResourceNameToImageSourceConverter.GetImageSource("PoleMeasurementsLocation") };

            // Centring example: a 700 by 400 container gives a 560 by 400 picture, so X is (700 -
            // 560) / 2 = 70 and Y is (400 - 400) / 2 = 0.
            this.Children.Add(svgBackground, Constraint.RelativeToParent((parent) =>
            {
                return (parent.Width - GetImageWidth(parent)) / 2;
            }),
                Constraint.RelativeToParent((parent) =>
                {
                    return (parent.Height - GetImageHeight(parent)) / 2;
                }),
                Constraint.RelativeToParent((parent) =>
                {
                    return GetImageWidth(parent);
                }),
                Constraint.RelativeToParent((parent) =>
                {
                    return GetImageHeight(parent);
                }));

            m_lblGeneric12 = new Label { Text = "1 + 2" };
            this.Children.Add(m_lblGeneric12, Constraint.RelativeToView(svgBackground, (parent, sibling) =>
            {
                return sibling.X + sibling.Width * H_POSITION;
            }), Constraint.RelativeToView(svgBackground, (parent, sibling) =>
            {
                // Subtracting half the label's requested height centres it on the POSITION_12 line
                // instead of hanging it below that line. For a picture at Y 0 that is 400 high and
                // a label that requests 20, Y is 0 + 308 - 10 = 298.
                return sibling.Y + sibling.Height * POSITION_12 - m_lblGeneric12.Measure(parent.Width, parent.Height).Request.Height / 2;
            }));

            m_lblGeneric34 = new Label { Text = "3 + 4" };
            this.Children.Add(m_lblGeneric34, Constraint.RelativeToView(svgBackground, (parent, sibling) =>
            {
                return sibling.X + sibling.Width * H_POSITION;
            }), Constraint.RelativeToView(svgBackground, (parent, sibling) =>
            {
                return sibling.Y + sibling.Height * POSITION_34 - m_lblGeneric34.Measure(parent.Width, parent.Height).Request.Height / 2;
            }));

            // Collects the four row stacks so that after the loop they can be split into the two
            // groups.
            List<StackLayout> arslResult = new List<StackLayout>();

            for (int i = 0; i < 4; i++)
            {
                // The placeholder text pads the loop index to six digits, giving "--000000" to
                // "--000003", and stays until an ID property is set.
                Label lblMeasID = new Label { Text = string.Format("--{0:000000}", i), FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)) };
                // The success icon starts hidden and the failure icon starts shown; the Succeed
                // callbacks always set the pair to opposite values, so one of them is visible at a
                // time. Both icons request a height of 10.
                ImageButton svgResultSucceed = new ImageButton
                {
                    IsVisible = false,
                    HeightRequest = 10,
                    Source = SVGResourceNameToImageSourceConverter.GetImageSource("Succeed")
                };
                ImageButton svgResultFailed = new ImageButton
                {
                    IsVisible = true,
                    HeightRequest = 10,
                    Source = SVGResourceNameToImageSourceConverter.GetImageSource("Failed")
                };

                m_arlblMeasIDs.Add(lblMeasID);
                m_arsvgResultsSucceed.Add(svgResultSucceed);
                m_arsvgResultsFailed.Add(svgResultFailed);

                StackLayout slResult = new StackLayout();
                slResult.Orientation = StackOrientation.Horizontal;
                slResult.Children.Add(lblMeasID);
                slResult.Children.Add(svgResultSucceed);
                slResult.Children.Add(svgResultFailed);
                arslResult.Add(slResult);
            }

            // Rows are added in reverse, so measurement 2 is drawn above measurement 1, and the
            // group starts hidden because IsShowOnlyGeneric defaults to true. Its Y constraint
            // centres the whole two-row stack on the same line as the "1 + 2" label, so the two
            // can swap in place.
            m_slResult12 = new StackLayout { IsVisible = false, Spacing = 0 };
            m_slResult12.Children.Add(arslResult[1]);
            m_slResult12.Children.Add(arslResult[0]);
            this.Children.Add(m_slResult12, Constraint.RelativeToView(svgBackground, (parent, sibling) =>
            {
                return sibling.X + sibling.Width * H_POSITION;
            }), Constraint.RelativeToView(svgBackground, (parent, sibling) =>
            {
                return sibling.Y + sibling.Height * POSITION_12 - m_slResult12.Measure(parent.Width, parent.Height).Request.Height / 2;
            }));

            // Same arrangement for 3 and 4: measurement 4 sits above 3, and the stack is centred
            // on the POSITION_34 line.
            m_slResult34 = new StackLayout { IsVisible = false, Spacing = 0 };
            m_slResult34.Children.Add(arslResult[3]);
            m_slResult34.Children.Add(arslResult[2]);
            this.Children.Add(m_slResult34, Constraint.RelativeToView(svgBackground, (parent, sibling) =>
            {
                return sibling.X + sibling.Width * H_POSITION;
            }), Constraint.RelativeToView(svgBackground, (parent, sibling) =>
            {
                return sibling.Y + sibling.Height * POSITION_34 - m_slResult34.Measure(parent.Width, parent.Height).Request.Height / 2;
            }));
        }

        #region Picture size determination methodes

        /// <summary>
        /// Returns the picture width that fits the container. If the container's height is below
        /// its width times the ratio, height is the limit and the width is height divided by the
        /// ratio, so 700 by 400 gives 400 / 0.714... = 560; otherwise the full width is used.
        /// </summary>
        private double GetImageWidth(RelativeLayout p_rlParent)
        {
            if (p_rlParent.Height < p_rlParent.Width * SVG_BACKGROUD_H_ON_W)
            {
                //Height is critical
                return p_rlParent.Height / SVG_BACKGROUD_H_ON_W;
            }
            else
            {
                //Width is critical
                return p_rlParent.Width;
            }
        }

        /// <summary>
        /// Counterpart of GetImageWidth. If the container is taller than its width times the ratio,
        /// width is the limit and the height is width times the ratio, so 400 by 700 gives about
        /// 286; otherwise the full height is used. When the two are exactly equal, both methods
        /// return the full container size.
        /// </summary>
        private double GetImageHeight(RelativeLayout p_rlParent)
        {
            if (p_rlParent.Height > p_rlParent.Width * SVG_BACKGROUD_H_ON_W)
            {
                //Width is critical
                return p_rlParent.Width * SVG_BACKGROUD_H_ON_W;
            }
            else
            {
                //Height is critical
                return p_rlParent.Height;
            }
        }

        /// <summary>
        /// Shows either the generic labels or the result stacks, never both, because each pair gets
        /// the opposite value.
        /// </summary>
        private static void OnIsShowOnlyGenericPropertyChanged(BindableObject p_objBindable, object p_objOldValue, object p_objNewValue)
        {
            PoleMeasurementsLayout pMeasLayout = (PoleMeasurementsLayout)p_objBindable;
            bool bIsShowOnlyGeneric = (bool)p_objNewValue;

            pMeasLayout.m_lblGeneric12.IsVisible = bIsShowOnlyGeneric;
            pMeasLayout.m_lblGeneric34.IsVisible = bIsShowOnlyGeneric;
            pMeasLayout.m_slResult12.IsVisible = !bIsShowOnlyGeneric;
            pMeasLayout.m_slResult34.IsVisible = !bIsShowOnlyGeneric;
        }

        /// <summary>
        /// Casts the new value and writes it straight into the label at index 0; this relies on the
        /// constructor having filled m_arlblMeasIDs before any property can change.
        /// </summary>
        private static void OnMeas1IDPropertyChanged(BindableObject p_objBindable, object p_objOldValue, object p_objNewValue)
        {
            ((PoleMeasurementsLayout)p_objBindable).m_arlblMeasIDs[0].Text = (string)p_objNewValue;
        }
        private static void OnMeas2IDPropertyChanged(BindableObject p_objBindable, object p_objOldValue, object p_objNewValue)
        {
            ((PoleMeasurementsLayout)p_objBindable).m_arlblMeasIDs[1].Text = (string)p_objNewValue;
        }
        private static void OnMeas3IDPropertyChanged(BindableObject p_objBindable, object p_objOldValue, object p_objNewValue)
        {
            ((PoleMeasurementsLayout)p_objBindable).m_arlblMeasIDs[2].Text = (string)p_objNewValue;
        }
        private static void OnMeas4IDPropertyChanged(BindableObject p_objBindable, object p_objOldValue, object p_objNewValue)
        {
            ((PoleMeasurementsLayout)p_objBindable).m_arlblMeasIDs[3].Text = (string)p_objNewValue;
        }

        /// <summary>
        /// Gives the two icons of row 1 opposite visibility based on the new flag, so true shows
        /// only success and false shows only failure; the other three callbacks do the same for
        /// indexes 1 to 3.
        /// </summary>
        private static void OnMeas1SucceedPropertyChanged(BindableObject p_objBindable, object p_objOldValue, object p_objNewValue)
        {
            ((PoleMeasurementsLayout)p_objBindable).m_arsvgResultsFailed[0].IsVisible = !(bool)p_objNewValue;
            ((PoleMeasurementsLayout)p_objBindable).m_arsvgResultsSucceed[0].IsVisible = (bool)p_objNewValue;
        }
        private static void OnMeas2SucceedPropertyChanged(BindableObject p_objBindable, object p_objOldValue, object p_objNewValue)
        {
            ((PoleMeasurementsLayout)p_objBindable).m_arsvgResultsFailed[1].IsVisible = !(bool)p_objNewValue;
            ((PoleMeasurementsLayout)p_objBindable).m_arsvgResultsSucceed[1].IsVisible = (bool)p_objNewValue;
        }
        private static void OnMeas3SucceedPropertyChanged(BindableObject p_objBindable, object p_objOldValue, object p_objNewValue)
        {
            ((PoleMeasurementsLayout)p_objBindable).m_arsvgResultsFailed[2].IsVisible = !(bool)p_objNewValue;
            ((PoleMeasurementsLayout)p_objBindable).m_arsvgResultsSucceed[2].IsVisible = (bool)p_objNewValue;
        }
        private static void OnMeas4SucceedPropertyChanged(BindableObject p_objBindable, object p_objOldValue, object p_objNewValue)
        {
            ((PoleMeasurementsLayout)p_objBindable).m_arsvgResultsFailed[3].IsVisible = !(bool)p_objNewValue;
            ((PoleMeasurementsLayout)p_objBindable).m_arsvgResultsSucceed[3].IsVisible = (bool)p_objNewValue;
        }
        #endregion
    }
}
