/*
 * Extends the MVVM Light navigation service with modal pushes and dismissal, navigation with an
 * animation flag, and setup from a root page.
 */
namespace BralaDex.Services
{
    using System.Threading.Tasks;
    using GalaSoft.MvvmLight.Views;
    using Xamarin.Forms;

    public interface INavigationServiceWithModal : INavigationService
    {
        INavigation NavigationContext { get; }

        Task ModalNavigateTo( string pageKey );

        Task ModalNavigateTo( string pageKey, object parameter, bool animate = true );

        Task ModalDismiss();

        void NavigateTo( string pageKey, object parameter, bool animate );

        void Initialize(Page navigationPage);
    }
}
