using System.ComponentModel;
using Xamarin.Forms;

namespace BralaDex.Views.Behaviors
{
    /// <summary>
    /// Behavior that makes change the opacity to 25% when the control is disabled
    /// </summary>
    class DisableLookImageButtonBehavior
    {
        // *********************************************************************
        // PUBLIC STATICS

        /// <summary>
        /// Attached behavior property
        /// </summary>
        public static readonly BindableProperty AttachBehaviorProperty = BindableProperty.CreateAttached("AttachBehavior", typeof(bool), typeof(DisableLookImageButtonBehavior), false, propertyChanged: OnAttachBehaviorChanged);

        /// <summary>
        /// Get the value of the attach behavior
        /// </summary>
        /// <param name="view">View to get value from</param>
        /// <returns>Value of behavior</returns>
        public static bool GetAttachBehavior(BindableObject view)
        {
            // Returns false for views where the property was never set, since false is the
            // registered default.
            return (bool)view.GetValue(AttachBehaviorProperty);
        }

        /// <summary>
        /// Set the value of the attach behavior on the view
        /// </summary>
        /// <param name="view">View to set value on</param>
        /// <param name="value">Value of behavior</param>
        public static void SetAttachBehavior(BindableObject view, bool value)
        {
            view.SetValue(AttachBehaviorProperty, value);
        }

        // ***********************************************************************
        // PRIVATE STATICS

        /// <summary>
        /// Handles the change of the attach behavior for the button
        /// </summary>
        /// <param name="p_cmdButton">Button to apply behavior</param>
        private static void UpdateOpacity(ImageButton p_cmdButton)
        {
            if (p_cmdButton == null)
            {
                return;
            }

            // Fully opaque when enabled and 25% opacity when disabled.
            p_cmdButton.Opacity = p_cmdButton.IsEnabled ? 1 : 0.25;
        }

        /// <summary>
        /// Catch the property change
        /// </summary>
        /// <param name="p_objBindable">Object to apply (must be an ImageButton)</param>
        /// <param name="p_objOldValue">Value of property before change</param>
        /// <param name="p_objNewValue">Value of property after change</param>
        private static void OnAttachBehaviorChanged(BindableObject p_objBindable, object p_objOldValue, object p_objNewValue)
        {
            // Only ImageButtons are handled. Setting the property on any other view is accepted
            // but has no effect.
            if (!(p_objBindable is ImageButton l_cmdButton))
            {
                return;
            }
            if ((bool)p_objNewValue)
            {
                // The opacity is applied immediately because IsEnabled may already be false when
                // attaching, and no change event would follow.
                l_cmdButton.PropertyChanged += Button_PropertyChanged;
                UpdateOpacity(l_cmdButton);
            }
            else
            {
                // Detaching stops tracking IsEnabled but leaves the opacity at its last value.
                l_cmdButton.PropertyChanged -= Button_PropertyChanged;
            }
        }

        /// <summary>
        /// Catch the change of the property IsEnabled and apply it on the opacity
        /// </summary>
        /// <param name="p_objSender">Object to modify</param>
        /// <param name="p_pcaArgs">Property arg with its change</param>
        private static void Button_PropertyChanged(object p_objSender, PropertyChangedEventArgs p_pcaArgs)
        {
            // PropertyChanged fires for every property, and only IsEnabled changes affect opacity.
            if (p_pcaArgs.PropertyName != nameof(ImageButton.IsEnabled))
            {
                return;
            }

            // The cast yields null for a non-ImageButton sender, and UpdateOpacity returns early
            // on null.
            UpdateOpacity(p_objSender as ImageButton);
        }
    }
}
