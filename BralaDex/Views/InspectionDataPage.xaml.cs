/*
 * Code-behind for a Xamarin.Forms page that gets its view model from the app-wide locator, then
 * builds its XAML-defined layout.
 */
using static BralaDex.Views.MainPage;

namespace BralaDex.Views
{
    [Xamarin.Forms.Xaml.XamlCompilation(Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
    public partial class InspectionDataPage : Xamarin.Forms.ContentPage
    {
        
        public InspectionDataPage()
        {
            // Set before InitializeComponent, so elements created from the XAML inherit this view
            // model as they are added.
            this.BindingContext = App.Locator.InspectionDataPageViewModel;
            InitializeComponent();
        }
    }
 }
