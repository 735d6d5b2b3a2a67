using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Acr.UserDialogs;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using BralaDex.Controls;
using BralaDex.Models;
using BralaDex.Properties;
using BralaDex.Services;
using WELRINEX.Polux.Calculation;
using WELRINEX.SoftwareLock;

namespace BralaDex.ViewModels
{
    /// <summary>
    /// Root page: customer, zone and line selection, the line's inspections and the main menu.
    /// The selected zone, line and inspection are kept in the application settings, so the next
    /// start shows them again.
    /// </summary>
    public class MainPageViewModel : ViewModelBase
    {
        Zone m_zSelectedZone;
        Line m_lSelectedLine;
        Inspection m_iSelectedInspection;
        /// <summary>
        /// The inspection opened in the edit page, selected again when the edition terminates.
        /// </summary>
        Inspection m_iEditedInspection;
        MainMenuItem m_mmiSelectedMainMenuItem;
        bool m_bIsLoaded = false;
        bool m_bIsMainMenuVisible = false;

        #region Properties

        public string CustomerName => Customer.Current?.Name;

        public string ParameterDesignation
        {
            get
            {
                switch (Customer.Current?.CalcParametersID)
                {
                    case CalcParameterIDs.FranceBeforeAscension:
                        return Resources.ParameterDesignationBeforeClimbing;
                    case CalcParameterIDs.FranceMaintenance:
                        return Resources.ParameterDesignationMaintenance;
                    case CalcParameterIDs.Multivariate:
                        return Resources.ParameterDesignationMultivariate;
                    case CalcParameterIDs.FranceOnStock:
                        return Resources.ParameterDesignationStock;
                    default:
                        return null;
                }
            }
        }

        /// <summary>
        /// False until the customer is chosen and the data are loaded; the page hides its lists
        /// until then.
        /// </summary>
        public bool IsLoaded
        {
            get => m_bIsLoaded;
            private set => Set(ref m_bIsLoaded, value);
        }

        public bool IsMainMenuVisible
        {
            get => m_bIsMainMenuVisible;
            set
            {
                if (Set(ref m_bIsMainMenuVisible, value))
                {
                    RaisePropertyChanged(() => IsMainMenuHidden);
                }
            }
        }

        public bool IsMainMenuHidden => !IsMainMenuVisible;

        public List<MainMenuItem> MainMenuItems { get; private set; }

        /// <summary>
        /// Choosing an item runs its command; the selection is then cleared so that the same item
        /// can be chosen again.
        /// </summary>
        public MainMenuItem SelectedMainMenuItem
        {
            get => m_mmiSelectedMainMenuItem;
            set
            {
                if (Set(ref m_mmiSelectedMainMenuItem, value) && value != null)
                {
                    value.Command.Execute(null);
                    SelectedMainMenuItem = null;
                }
            }
        }

        public Zone SelectedZone
        {
            get => m_zSelectedZone;
            set
            {
                if (Set(ref m_zSelectedZone, value))
                {
                    ApplicationSettings.SelectedZoneID = value?.ID;
                    RaisePropertyChanged(() => Lines);
                    RaisePropertyChanged(() => IsZoneSelected);
                    SelectedLine = null;
                    UpdateCommandsState();
                }
            }
        }

        public ObservableCollection<Line> Lines => SelectedZone?.Lines;

        public bool IsZoneSelected => SelectedZone != null;

        public Line SelectedLine
        {
            get => m_lSelectedLine;
            set
            {
                if (Set(ref m_lSelectedLine, value))
                {
                    ApplicationSettings.SelectedLineID = value?.ID;
                    SelectedInspection = null;
                    RaisePropertyChanged(() => Inspections);
                    UpdateCommandsState();
                    // The inspections of a line are read from the database the first time it is
                    // selected; the list is shown once they are there.
                    LoadInspectionsAsync(value);
                }
            }
        }

        public ObservableCollection<Inspection> Inspections => SelectedLine?.Inspections;

        public Inspection SelectedInspection
        {
            get => m_iSelectedInspection;
            set
            {
                if (Set(ref m_iSelectedInspection, value))
                {
                    ApplicationSettings.SelectedInspectionID = value?.ID;
                    UpdateCommandsState();
                }
            }
        }

        public ICommand DisplayMainMenuCommand { get; private set; }

        public ICommand AddZoneCommand { get; private set; }
        public ICommand EditZoneCommand { get; private set; }
        public ICommand DeleteZoneCommand { get; private set; }
        public ICommand ClearZoneCommand { get; private set; }

        public ICommand AddLineCommand { get; private set; }
        public ICommand EditLineCommand { get; private set; }
        public ICommand DeleteLineCommand { get; private set; }
        public ICommand ClearLineCommand { get; private set; }

        public ICommand AddInspectionCommand { get; private set; }
        public ICommand EditInspectionCommand { get; private set; }
        public ICommand DeleteInspectionCommand { get; private set; }

        #endregion

        #region Lifecycle

        public MainPageViewModel()
        {
            DisplayMainMenuCommand = new RelayCommand(() => IsMainMenuVisible = !IsMainMenuVisible);

            AddZoneCommand = new RelayCommand(async () =>
            {
                string l_strName = await PromptNameAsync(Resources.MainPagePromptZoneNameTitle);
                if (l_strName != null)
                {
                    SelectedZone = await Zone.AddItemAsync(l_strName);
                }
            });
            EditZoneCommand = new RelayCommand(async () =>
            {
                string l_strName = await PromptNameAsync(Resources.MainPagePromptZoneNameTitle, SelectedZone.Name);
                if (l_strName != null)
                {
                    // The zone saves itself when its name changes.
                    SelectedZone.Name = l_strName;
                }
            }, () => IsZoneSelected);
            DeleteZoneCommand = new RelayCommand(async () =>
            {
                if (!await ConfirmDeletionAsync(Resources.MainPageConfirmZoneDeletionMessage, Resources.MainPageConfirmDeletionTitle))
                {
                    return;
                }
                Zone l_zToDelete = SelectedZone;
                SelectedZone = null;
                await l_zToDelete.DeleteAsync();
            }, () => IsZoneSelected);
            ClearZoneCommand = new RelayCommand(() => SelectedZone = null, () => IsZoneSelected);

            AddLineCommand = new RelayCommand(async () =>
            {
                string l_strName = await PromptNameAsync(Resources.MainPagePromptLineNameTitle);
                if (l_strName != null)
                {
                    SelectedLine = await SelectedZone.AddNewLineAsync(l_strName);
                }
            }, () => IsZoneSelected);
            EditLineCommand = new RelayCommand(async () =>
            {
                string l_strName = await PromptNameAsync(Resources.MainPagePromptLineNameTitle, SelectedLine.Name);
                if (l_strName != null)
                {
                    SelectedLine.Name = l_strName;
                }
            }, () => SelectedLine != null);
            DeleteLineCommand = new RelayCommand(async () =>
            {
                if (!await ConfirmDeletionAsync(Resources.MainPageConfirmLineDeletionMessage, Resources.MainPageConfirmDeletionTitle))
                {
                    return;
                }
                Line l_lToDelete = SelectedLine;
                SelectedLine = null;
                await SelectedZone.DeleteLineAsync(l_lToDelete);
            }, () => SelectedLine != null);
            ClearLineCommand = new RelayCommand(() => SelectedLine = null, () => SelectedLine != null);

            AddInspectionCommand = new RelayCommand(async () =>
            {
                Inspection l_iNew = await SelectedLine.AddNewInspectionAsync();
                SelectedInspection = l_iNew;
                await EditInspectionAsync(l_iNew);
            }, () => SelectedLine?.Inspections != null);
            EditInspectionCommand = new RelayCommand(async () => await EditInspectionAsync(SelectedInspection), () => SelectedInspection != null);
            DeleteInspectionCommand = new RelayCommand(async () =>
            {
                if (!await ConfirmDeletionAsync(Resources.DeleteConfirmation, Resources.ConfirmationTitle))
                {
                    return;
                }
                Inspection l_iToDelete = SelectedInspection;
                SelectedInspection = null;
                await SelectedLine.DeleteInspectionAsync(l_iToDelete);
                MessengerInstance.Send(new NotificationMessage(this, NotificationMessages.InspectionDeleted));
            }, () => SelectedInspection != null);

            // Each item opens its page modally (page keys as GlobalLocator configures them); its image
            // is the SVG of the same name.
            MainMenuItems = new List<MainMenuItem>
            {
                new MainMenuItem { Text = Resources.MainMenuSettings, Svg = "Settings", Command = new RelayCommand(async () => await OpenMainMenuPageAsync(PageNames.Settings)) },
                new MainMenuItem { Text = Resources.MainMenuSendData, Svg = "SendData", Command = new RelayCommand(async () => await OpenMainMenuPageAsync(PageNames.SendData)) },
                new MainMenuItem { Text = Resources.MainMenuBackupDatabase, Svg = "BackupRestore", Command = new RelayCommand(async () => await OpenMainMenuPageAsync(PageNames.BackupRestore)) },
                new MainMenuItem { Text = Resources.MainMenuReloadUsersDatabase, Svg = "CustomerSettingsDownload", Command = new RelayCommand(async () => await OpenMainMenuPageAsync(PageNames.CustomerSettingsDownload)) },
                new MainMenuItem { Text = Resources.MainMenuActivation, Svg = "SoftwareActivation", Command = new RelayCommand(async () => await OpenMainMenuPageAsync(PageNames.SoftwareActivation)) },
                new MainMenuItem { Text = Resources.PoluxSettings, Svg = "PoluxSettings", Command = new RelayCommand(async () => await OpenMainMenuPageAsync(PageNames.PoluxSettings)) },
            };

            MessengerInstance.Register<NotificationMessage>(this, NotificationMessageReceived);
        }

        /// <summary>
        /// The app's start: without a customers file the customer settings are downloaded first,
        /// and the start goes on when that page reports "CustomerSelectionTerminated".
        /// </summary>
        public async Task StartAsync()
        {
            IsLoaded = false;
            IsMainMenuVisible = false;

            if (!ApplicationSettings.CustomersFileExists)
            {
                await DownloadCustomerSettingsAsync();
                return;
            }

            await ContinueStartAsync();
        }

        #endregion

        #region Private methods

        private async Task ContinueStartAsync()
        {
            // Without a customer nothing is loaded: the next start asks again.
            if (!await SelectCustomerAsync())
            {
                return;
            }
            await LoadDataAsync();

            UnitsConverter.CurrentDimensionsSystem = IDName.FindItem(IDName.IDNameTypes.SystemOfUnits, ApplicationSettings.DimensionsSystemOfUnitsID, IDName.FindTypes.Abbreviation).GetEnumeratorValue<SystemsOfUnits>();
            UnitsConverter.CurrentStrengthSystem = IDName.FindItem(IDName.IDNameTypes.SystemOfUnits, ApplicationSettings.StrengthSystemOfUnitsID, IDName.FindTypes.Abbreviation).GetEnumeratorValue<SystemsOfUnits>();

            IsLoaded = true;

            if (!await CopyProtection.Current.CheckActivationAsync())
            {
                await App.Locator.NavigationServiceWithModal.ModalNavigateTo(PageNames.SoftwareActivation);
            }
        }

        /// <summary>
        /// Selects the customer stored in the settings; when there is none (or it is no longer in
        /// the customers file) the user is asked for a customer code until a known one is given.
        /// An unknown code is refused by asking again under the unknown code title. Returns false
        /// when the user cancels, leaving no customer selected.
        /// </summary>
        private async Task<bool> SelectCustomerAsync()
        {
            await Customer.LoadCustomersAsync();
            Customer l_cSelected = Customer.GetItem(ApplicationSettings.SelectedCustomerID);

            string l_strTitle = Resources.MainPagePromptCustomerCodeTitle;
            while (l_cSelected == null)
            {
                PromptResult l_prResult = await UserDialogs.Instance.PromptAsync(new PromptConfig
                {
                    Title = l_strTitle,
                    OkText = Resources.OK,
                    CancelText = Resources.Cancel,
                });
                if (!l_prResult.Ok)
                {
                    return false;
                }

                l_cSelected = Customer.GetItemFromCode(l_prResult.Text.Trim());
                if (l_cSelected == null)
                {
                    l_strTitle = Resources.MainPagePromptUnknownCustomerCode;
                    continue;
                }

                // A Polux code still at its default takes the customer's own default code.
                if (ApplicationSettings.IsPoluxCodeDefault)
                {
                    ApplicationSettings.PoluxCode = l_cSelected.DefaultPoluxCode;
                }
                ApplicationSettings.UpdateSelectedCustomer(l_cSelected);
            }
            Customer.SetCurrent(l_cSelected.ID);

            RaisePropertyChanged(() => CustomerName);
            RaisePropertyChanged(() => ParameterDesignation);
            return true;
        }

        /// <summary>
        /// (Re)loads zones, their lines and the inspectors from the database, then selects the
        /// stored zone, line and inspection again.
        /// </summary>
        private async Task LoadDataAsync()
        {
            int? l_nZoneID = ApplicationSettings.SelectedZoneID;
            int? l_nLineID = ApplicationSettings.SelectedLineID;
            int? l_nInspectionID = ApplicationSettings.SelectedInspectionID;

            SelectedZone = null;
            Zone.ClearItems();
            await Zone.LoadZonesAsync();
            await Inspector.LoadInspectorsAsync();

            SelectedZone = Zone.GetItem(l_nZoneID);
            Line l_lLine = SelectedZone?.GetLine(l_nLineID);
            if (l_lLine != null)
            {
                await l_lLine.LoadInspectionsAsync();
            }
            SelectedLine = l_lLine;
            SelectedInspection = Inspections?.FirstOrDefault(X => X.ID == l_nInspectionID);
        }

        private async void LoadInspectionsAsync(Line p_lLine)
        {
            if (p_lLine == null)
            {
                return;
            }

            await p_lLine.LoadInspectionsAsync();
            if (p_lLine == SelectedLine)
            {
                RaisePropertyChanged(() => Inspections);
                UpdateCommandsState();
            }
        }

        /// <summary>
        /// Opens the customer settings page and starts the download; the page reports
        /// "CustomerSelectionTerminated" when the customers are loaded.
        /// </summary>
        private async Task DownloadCustomerSettingsAsync()
        {
            await App.Locator.NavigationServiceWithModal.ModalNavigateTo(PageNames.CustomerSettingsDownload);
            await ((CustomerSettingsDownloadPageViewModel)App.Locator.CustomerSettingsDownloadPageViewModel).GetCustomersSettingsFileAsync(true);
        }

        private async Task OpenMainMenuPageAsync(string p_strPageKey)
        {
            // The menu is hidden by the first choice, so a second tap on the way does not open
            // the page twice.
            if (!IsMainMenuVisible)
            {
                return;
            }
            IsMainMenuVisible = false;

            if (p_strPageKey == PageNames.CustomerSettingsDownload)
            {
                await DownloadCustomerSettingsAsync();
                return;
            }

            if (p_strPageKey == PageNames.SendData || p_strPageKey == PageNames.BackupRestore)
            {
                // The transfer pages are kept between openings: each opening starts from a
                // reset page.
                MessengerInstance.Send(new NotificationMessage(this, NotificationMessages.ResetSFTPPages));
            }

            await App.Locator.NavigationServiceWithModal.ModalNavigateTo(p_strPageKey);
        }

        private async Task EditInspectionAsync(Inspection p_iInspection)
        {
            m_iEditedInspection = p_iInspection;
            await App.Locator.NavigationServiceWithModal.ModalNavigateTo(PageNames.EditInspection, p_iInspection);
        }

        /// <summary>
        /// Returns the trimmed name entered, or null when the prompt is cancelled or the name is
        /// empty.
        /// </summary>
        private async Task<string> PromptNameAsync(string p_strTitle, string p_strName = null)
        {
            PromptResult l_prResult = await App.Locator.PromptDialogService.PromptNameAsync(p_strTitle, p_strName);
            if (!l_prResult.Ok || string.IsNullOrEmpty(l_prResult.Text?.Trim()))
            {
                return null;
            }
            return l_prResult.Text.Trim();
        }

        private async Task<bool> ConfirmDeletionAsync(string p_strMessage, string p_strTitle)
        {
            return await UserDialogs.Instance.ConfirmAsync(p_strMessage, p_strTitle, Resources.OK, Resources.Cancel);
        }

        private void UpdateCommandsState()
        {
            foreach (ICommand l_cmd in new[] { EditZoneCommand, DeleteZoneCommand, ClearZoneCommand,
                                               AddLineCommand, EditLineCommand, DeleteLineCommand, ClearLineCommand,
                                               AddInspectionCommand, EditInspectionCommand, DeleteInspectionCommand })
            {
                (l_cmd as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }

        private async void NotificationMessageReceived(NotificationMessage p_nmMessage)
        {
            switch (p_nmMessage.Notification)
            {
                case NotificationMessages.DownloadCustomerSettingsTerminated:
                    // First start: the customers file is there now, the start goes on. Reload
                    // from the menu: the customer is chosen again if it is no longer in the file;
                    // without one the lists are hidden.
                    if (!IsLoaded)
                    {
                        await ContinueStartAsync();
                    }
                    else if (!await SelectCustomerAsync())
                    {
                        IsLoaded = false;
                    }
                    break;
                case NotificationMessages.InspectionEditionTerminated:
                    SelectedInspection = m_iEditedInspection ?? SelectedInspection;
                    m_iEditedInspection = null;
                    break;
                case NotificationMessages.CleanDataTerminated:
                    // The database is gone: nothing in memory may refer to it any more.
                    SelectedZone = null;
                    Zone.ClearItems();
                    Inspector.Items.Clear();
                    break;
                case NotificationMessages.ReloadDataRequired:
                    await LoadDataAsync();
                    break;
                case NotificationMessages.SettingsPageClosed:
                    RaisePropertyChanged(() => CustomerName);
                    RaisePropertyChanged(() => ParameterDesignation);
                    break;
            }
        }

        #endregion
    }
}
