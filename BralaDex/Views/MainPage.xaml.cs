/*
 * Xamarin.Forms page bound to the view model held by the app-wide locator.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using BralaDex.ViewModels;
using Acr.UserDialogs;
using WELRINEX;
using WELRINEX.CurveAnalysis;

namespace BralaDex.Views {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainPage : ContentPage {
        public MainPage() {
            // Set before InitializeComponent, so bindings get this context as the XAML builds
            // them.
            BindingContext = App.Locator.MainPageViewModel;
            InitializeComponent();
        }
    }
}
