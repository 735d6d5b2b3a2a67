/*
 * Exposes the app's view models and services as properties resolved from the MVVM Light SimpleIoc
 * default container, which other code reaches through App.Locator. The static constructor runs
 * before any property is read: it registers the services, creates the navigation service,
 * configures page keys and registers the view model types. SimpleIoc caches the object created by
 * a keyless GetInstance, so repeated reads of a property return the same instance.
 */
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Views;
using BralaDex.Services;

namespace BralaDex.ViewModels
{
    public class GlobalLocator
    {
        /// <summary>
        /// View models are exposed as object, so code callers must cast them, as
        /// InspectionPageViewModelBase does for EditInspectionPageViewModel.
        /// </summary>
        public object MainPageViewModel => SimpleIoc.Default.GetInstance<MainPageViewModel>();
        public object CustomerSettingsDownloadPageViewModel => SimpleIoc.Default.GetInstance<CustomerSettingsDownloadPageViewModel>();
        public object EditInspectionPageViewModel => SimpleIoc.Default.GetInstance<EditInspectionPageViewModel>();
        public object InspectionDataPageViewModel => SimpleIoc.Default.GetInstance<InspectionDataPageViewModel>();
        public object InspectionLocationPageViewModel => SimpleIoc.Default.GetInstance<InspectionLocationPageViewModel>();
        public object InspectionVisualPageViewModel => SimpleIoc.Default.GetInstance<InspectionVisualPageViewModel>();
        public object InspectionPoluxMeasurementPageViewModel => SimpleIoc.Default.GetInstance<InspectionPoluxMeasurementPageViewModel>();
        public object InspectionPicturesAndRemarksPageViewModel => SimpleIoc.Default.GetInstance<InspectionPicturesAndRemarksPageViewModel>();
        public object SettingsPageViewModel => SimpleIoc.Default.GetInstance<SettingsPageViewModel>();
        public object SendDataPageViewModel => SimpleIoc.Default.GetInstance<SendDataPageViewModel>();
        public object BackupRestorePageViewModel => SimpleIoc.Default.GetInstance<BackupRestorePageViewModel>();
        public object PoluxSettingsPageViewModel => SimpleIoc.Default.GetInstance<PoluxSettingsPageViewModel>();

        public INavigationService NavigationService => SimpleIoc.Default.GetInstance<INavigationService>();
        public INavigationServiceWithModal NavigationServiceWithModal => SimpleIoc.Default.GetInstance<INavigationServiceWithModal>();
        public IPromptDialogService PromptDialogService => SimpleIoc.Default.GetInstance<IPromptDialogService>();
        public IDataProvider DataProvider => SimpleIoc.Default.GetInstance<IDataProvider>();
        public IPicturesManager PicturesManager => SimpleIoc.Default.GetInstance<IPicturesManager>();

        static GlobalLocator()
        {
            // These factories run only on the first GetInstance for each interface. After that,
            // the created object is reused.
            SimpleIoc.Default.Register<IPromptDialogService>(() => { return new PromptDialogService(); });
            SimpleIoc.Default.Register<IDataProvider>(() => { return new DataProvider(); });
            SimpleIoc.Default.Register<IPicturesManager>(() => { return new PicturesManager(); });

            // One NavigationService object is registered under both interfaces, so page navigation
            // and modal dismissal resolve to the same instance and share its state.
            NavigationService l_nsNavigation = new NavigationService();
            SimpleIoc.Default.Register<INavigationService>(() => { return l_nsNavigation; });
            SimpleIoc.Default.Register<INavigationServiceWithModal>(() => { return l_nsNavigation; });
            // Configures the page map on that same shared instance after it has been registered.
            InitializeNavigation(l_nsNavigation);
        }

        static void InitializeNavigation(NavigationService p_nsNavigationService)
        {
            // Configure pages
            p_nsNavigationService.Configure(PageNames.Main, typeof(Views.MainPage));
            // Maps each PageNames key to the page type that navigation instantiates. The
            // activation page comes from another namespace.
            p_nsNavigationService.Configure(PageNames.CustomerSettingsDownload, typeof(Views.CustomerSettingsDownloadPage));
            p_nsNavigationService.Configure(PageNames.EditInspection, typeof(Views.EditInspectionPage));
            p_nsNavigationService.Configure(PageNames.Settings, typeof(Views.SettingsPage));
            p_nsNavigationService.Configure(PageNames.SendData, typeof(Views.SendDataPage));
            p_nsNavigationService.Configure(PageNames.BackupRestore, typeof(Views.BackupRestorePage));
            p_nsNavigationService.Configure(PageNames.SoftwareActivation, typeof(WELRINEX.SoftwareLock.EditActivationCodePage));
            p_nsNavigationService.Configure(PageNames.PoluxSettings, typeof(Views.PoluxSettingsPage));

            // Initialize view model
            SimpleIoc.Default.Register<MainPageViewModel>();
            // Registers the type only. Each view model is constructed on its first request. The
            // inspection tab view models resolve EditInspectionPageViewModel from their
            // constructors, which works because it is registered here as well.
            SimpleIoc.Default.Register<CustomerSettingsDownloadPageViewModel>();
            SimpleIoc.Default.Register<EditInspectionPageViewModel>();
            SimpleIoc.Default.Register<InspectionDataPageViewModel>();
            SimpleIoc.Default.Register<InspectionLocationPageViewModel>();
            SimpleIoc.Default.Register<InspectionVisualPageViewModel>();
            SimpleIoc.Default.Register<InspectionPoluxMeasurementPageViewModel>();
            SimpleIoc.Default.Register<InspectionPicturesAndRemarksPageViewModel>();
            SimpleIoc.Default.Register<SettingsPageViewModel>();
            SimpleIoc.Default.Register<SendDataPageViewModel>();
            SimpleIoc.Default.Register<BackupRestorePageViewModel>();
            SimpleIoc.Default.Register<PoluxSettingsPageViewModel>();
        }
    }
}
