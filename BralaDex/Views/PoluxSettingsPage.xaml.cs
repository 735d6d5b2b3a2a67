/*
 * Code-behind for a compiled XAML page, binding its controls to the view model from the app
 * locator.
 */
using BralaDex.Properties;
using BralaDex.ViewModels;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BralaDex.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class PoluxSettingsPage : ContentPage
	{
		public PoluxSettingsPage()
		{
			// Set before InitializeComponent, so the XAML bindings already have this view model as
			// their context when created.
			base.BindingContext = App.Locator.PoluxSettingsPageViewModel;

			InitializeComponent();
		}
	}
}
