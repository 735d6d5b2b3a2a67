/*
 * Xamarin.Forms page bound to a view model from App.Locator that ignores the hardware back button.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BralaDex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CustomerSettingsDownloadPage : ContentPage
    {
        public CustomerSettingsDownloadPage()
        {
            // Set before InitializeComponent, so the XAML bindings have their source as soon as
            // the markup loads.
            BindingContext = App.Locator.CustomerSettingsDownloadPageViewModel;
			
			InitializeComponent ();
		}

        protected override bool OnBackButtonPressed()
        {
            // Returning true marks the back press as handled, so the hardware back button does not
            // pop this page.
            return true;
        }
    }
}
