/*
 * Binds the page to a shared view model from the locator and sends the hardware back button to
 * that view model's ClosePage command.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BralaDex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SendDataPage : ContentPage
    {
        public SendDataPage()
        {
            // Set before InitializeComponent so the XAML bindings find the view model as they are
            // created.
            BindingContext = App.Locator.SendDataPageViewModel;

            InitializeComponent();
        }

        protected override bool OnBackButtonPressed()
        {
            BralaDex.ViewModels.SendDataPageViewModel viewModel = (BralaDex.ViewModels.SendDataPageViewModel)BindingContext;

            if (viewModel.ClosePage.CanExecute(null))
            {
                viewModel.ClosePage.Execute(null);
            }

            // True marks the press handled, so the default pop never happens, even when ClosePage
            // cannot execute.
            return true;
        }
    }
}
