/*
 * Routes the hardware back button through the view model's close command instead of default
 * navigation, with the view model taken from the app-wide locator.
 */
using BralaDex.Models;
using BralaDex.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BralaDex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BackupRestorePage : ContentPage
    {
        public BackupRestorePage()
        {
            BindingContext = App.Locator.BackupRestorePageViewModel;

            InitializeComponent();
        }

        protected override bool OnBackButtonPressed()
        {
            var context = (BackupRestorePageViewModel)BindingContext;

            if (context.ClosePage.CanExecute(null))
                context.ClosePage.Execute(null);

            // Returning true marks the press as handled, so the page stays open whenever ClosePage
            // cannot execute.
            return true;
        }
    }
}
