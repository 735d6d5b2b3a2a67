/*
 * Code-behind for a XAML page whose bindings use a view model taken from the app-wide locator.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BralaDex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]

    public partial class InspectionPoluxMeasurementPage : ContentPage
    {
        public InspectionPoluxMeasurementPage()
        {
            // Set before InitializeComponent, so the XAML bindings resolve against this view model
            // as controls are built.
            BindingContext = App.Locator.InspectionPoluxMeasurementPageViewModel;
            InitializeComponent();
        }
    }
}
