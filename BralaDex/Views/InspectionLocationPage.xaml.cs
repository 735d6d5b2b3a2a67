using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BralaDex.Views
{
	/// <summary>
	/// Page to display the location view.
	/// </summary>
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class InspectionLocationPage : ContentPage
	{
		/// <summary>
		/// Public constructor.
		/// </summary>
		public InspectionLocationPage()
		{
			// Sets the page view model from the ViewModelLocator static class.
			BindingContext = App.Locator.InspectionLocationPageViewModel;
			// The binding context is set first so the XAML bindings resolve against the view model
			// as they are created.
			InitializeComponent();
		}
	} // End of the InspectionLocationPage class.
} // End of the BralaDex.Views namespace.
