using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BralaDex.Views {

    /// <summary>
    /// Page to display the settings/options
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : ContentPage {

        Converters.SVGResourceNameToImageSourceConverter m_scSVGConverter;


        /// <summary>
        /// Constructor
        /// </summary>
        public SettingsPage() {

            // Set before InitializeComponent so the XAML bindings resolve against the shared view
            // model from the start.
            BindingContext = App.Locator.SettingsPageViewModel;

            InitializeComponent();
            // The page draws its own title bar with a close button, so the navigation bar is
            // hidden to avoid a second header.
            NavigationPage.SetHasNavigationBar(this, false);

            if (m_scSVGConverter == null) { m_scSVGConverter = new Converters.SVGResourceNameToImageSourceConverter(); }
        }


        /// <summary>
        /// Action to perform when the user presses the back button
        /// </summary>
        /// <returns></returns>
        protected override bool OnBackButtonPressed() {

            // The cast throws if BindingContext was replaced by something other than a
            // SettingsPageViewModel.
            var vm = (ViewModels.SettingsPageViewModel)BindingContext;

            if (vm.ClosePage.CanExecute(null)) {
                vm.ClosePage.Execute(null);
            }

            // Returning true marks the back press as handled, so the page never navigates back by
            // itself; closing happens only through the view model's ClosePage command, and when it
            // cannot execute the press does nothing.
            return true;
        }
    }
}
