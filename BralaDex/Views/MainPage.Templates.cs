using BralaDex.ViewModels;
using Xamarin.Forms;

namespace BralaDex.Views
{
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// Tools under the inspections list (add, edit, delete).
        /// </summary>
        private Grid m_grdInspectionsTools;

        /// <summary>
        /// The page is made once per app start; its first appearance starts the app's loading.
        /// </summary>
        private bool m_bIsStarted = false;

        protected override void OnAppearing()
        {
            base.OnAppearing();

            if (m_bIsStarted)
            {
                return;
            }
            m_bIsStarted = true;

            // Run once the start has shown the page, so prompts and modal pages have a screen.
            MainPageViewModel l_vmMainPage = (MainPageViewModel)BindingContext;
            Device.BeginInvokeOnMainThread(async () => await l_vmMainPage.StartAsync());
        }

        /// <summary>
        /// Loader of the inspections list's rows: each call makes a cell of the template built by
        /// CreateInspectionItemTemplate. parentValues holds the elements the list sits in.
        /// </summary>
        private sealed class InspectionItemTemplate
        {
            internal MainPage root;
            internal object[] parentValues;

            internal object LoadDataTemplate()
            {
                return root.CreateInspectionItemTemplate().CreateContent();
            }
        }

        /// <summary>
        /// Loader of the main menu's rows: each call makes a cell of the template built by
        /// CreateMainMenuItemTemplate. parentValues holds the elements the menu sits in.
        /// </summary>
        private sealed class MainMenuItemTemplate
        {
            internal MainPage root;
            internal object[] parentValues;

            internal object LoadDataTemplate()
            {
                return root.CreateMainMenuItemTemplate().CreateContent();
            }
        }
    }
}
