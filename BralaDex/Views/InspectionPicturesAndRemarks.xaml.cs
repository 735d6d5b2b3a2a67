/*
 * Page whose XAML bindings draw on a view model taken from the app's shared locator.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BralaDex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class InspectionPicturesAndRemarksPage : ContentPage
    {
        public InspectionPicturesAndRemarksPage() : base()
        {
            // Set before InitializeComponent, so the elements it builds inherit this context as
            // they are created.
            BindingContext = App.Locator.InspectionPicturesAndRemarksPageViewModel;

            InitializeComponent();
        }
    }
}
