using System;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using BralaDex.Models;
using BralaDex.Properties;
using BralaDex.Services;

namespace BralaDex.ViewModels
{
    /// <summary>
    /// Loads the customer settings file from the server or from the embedded copy, reports each
    /// phase, and closes the modal page on success.
    /// </summary>
    public class CustomerSettingsDownloadPageViewModel : ViewModelBase
    {
        // ********************************************************************
        // ATTRIBUTES

        /// <summary>
        /// Encapsulation of the IsDownloadFailed property
        /// </summary>
        private bool m_bIsDownloadFailed = default;

        /// <summary>
        /// Encapsulation of the DownloadFailedMessage property
        /// </summary>
        private string m_strDownloadFailedMessage = default;

        /// <summary>
        /// Encapsulation of the DownloadPhaseDescription property
        /// </summary>
        private string m_strDownloadPhaseDescription = default;

        /// <summary>
        /// Encapsulation of the IsCustomerSettingsDownloaded property
        /// </summary>
        private bool m_bIsCustomerSettingsDownloaded = default;

        // ********************************************************************
        // PROPERTIES

        /// <summary>
        /// Indicates whether the loading has failed or not
        /// </summary>
        public bool IsDownloadFailed
        {
            get => m_bIsDownloadFailed;
            set => Set(ref m_bIsDownloadFailed, value);
        }

        /// <summary>
        /// Message for the error thrown when loading has failed
        /// </summary>
        public string DownloadFailedMessage
        {
            get => m_strDownloadFailedMessage;
            set => Set(ref m_strDownloadFailedMessage, value);
        }

        /// <summary>
        /// Description of the current phase of the download
        /// </summary>
        public string DownloadPhaseDescription
        {
            get => m_strDownloadPhaseDescription;
            set => Set(ref m_strDownloadPhaseDescription, value);
        }

        /// <summary>
        /// Command to retry to donwload the customers file
        /// </summary>
        public ICommand DownloadRetryCommand { get; private set; }

        /// <summary>
        /// Command to use the embedded file of the customers
        /// </summary>
        public ICommand GetCustomersFromResourcesCommand { get; private set; }

        /// <summary>
        /// Indicates whether the customers have been initialized or not
        /// </summary>
        public bool IsCustomerSettingsDownloaded
        {
            get => m_bIsCustomerSettingsDownloaded;
            set => Set(ref m_bIsCustomerSettingsDownloaded, value);
        }

        // ***********************************************************************
        // CONSTRUCTOR

        public CustomerSettingsDownloadPageViewModel() : base()
        {
            DownloadRetryCommand = new RelayCommand(async () =>
            {
                // A retry repeats the whole sequence, including deleting the saved file.
                await GetCustomersSettingsFileAsync(true);
            });

            GetCustomersFromResourcesCommand = new RelayCommand(async () =>
            {
                await GetCustomersSettingsFileAsync(false);
            });
        }

        // ***********************************************************************
        // PUBLIC METHODS

        /// <summary>
        /// Gets the file of the customers' information, from the server or from the resources
        /// </summary>
        /// <param name="p_bFromInternet">True to download the file from the server, false to use the embedded file</param>
        /// <returns>Asynchronous task</returns>
        public async Task GetCustomersSettingsFileAsync(bool p_bFromInternet)
        {
            // The previous error is cleared so a retry starts with no failure shown.
            DownloadFailedMessage = null;
            IsDownloadFailed = false;

            bool l_bOperationSucceed = true;

            // Reset the customers saved data
            if (l_bOperationSucceed)
            {
                DownloadPhaseDescription = Resources.CustomerSettingsReseting;
                // The saved file is deleted before it is fetched again. If a later step fails, no
                // customer file remains until a retry succeeds.
                try
                {
                    await ApplicationSettings.DeleteCustomerSettingsFileAsync();
                }
                catch (Exception l_eException)
                {
                    DownloadFailedMessage = l_eException.Message;
                    IsDownloadFailed = true;
                    l_bOperationSucceed = false;
                }
            }

            // Get the file from the server or from the resources
            if (l_bOperationSucceed)
            {
                // Each branch reports its own errors through DownloadFailedMessage and
                // IsDownloadFailed.
                if (p_bFromInternet)
                {
                    l_bOperationSucceed = await DownloadCustomersSettingsAsync();
                }
                else
                {
                    l_bOperationSucceed = await GetCustomersFromResourcesAsync();
                }
            }

            // Read the file 
            if (l_bOperationSucceed)
            {
                DownloadPhaseDescription = Resources.CustomerSettingsReading;
                // The reload is forced so the new file is read instead of previously loaded
                // customers.
                try
                {
                    // Load customers (force reload)
                    await Customer.LoadCustomersAsync(true);
                }
                catch (Exception l_eException)
                {
                    DownloadFailedMessage = l_eException.Message;
                    IsDownloadFailed = true;
                    l_bOperationSucceed = false;
                }
            }

            if (l_bOperationSucceed)
            {
                if (p_bFromInternet)
                {
                    DownloadPhaseDescription = Resources.CustomerSettingsDownloaded;
                }
                else
                {
                    DownloadPhaseDescription = Resources.CustomerSettingsFromResourcesLoaded;
                }
            }
            else
            {
                DownloadPhaseDescription = Resources.CustomerSettingsTaskFailed;
            }

            // This is also set on failure, so the page reflects the false state.
            IsCustomerSettingsDownloaded = l_bOperationSucceed;
            // On failure the page stays open so the user can retry or fall back to the embedded
            // file.
            if (l_bOperationSucceed)
            {
                // Wait 2s : more comprehensible for the user watching the screen
                await Task.Delay(2000);
                // Close the current page
                await App.Locator.NavigationServiceWithModal.ModalDismiss();

                // Send the news to the page behind us
                MessengerInstance.Send(new NotificationMessage(this, NotificationMessages.DownloadCustomerSettingsTerminated));
            }
        }

        // ***********************************************************************
        // PRIVATE METHODS

        /// <summary>
        /// Launches the download of the file of the customers' information
        /// </summary>
        /// <returns>Asynchronous task</returns>
        private async Task<bool> DownloadCustomersSettingsAsync()
        {
            bool l_bOperationSucceed = true;

            // Download the file
            DownloadPhaseDescription = Resources.CustomerSettingsDownloading;
            try
            {
                using (HttpClient l_hcClient = new HttpClient())
                {
                    // ResponseHeadersRead lets the body be streamed to disk without buffering the
                    // whole file in memory.
                    using (HttpResponseMessage l_hrmResponse = await l_hcClient.GetAsync(ApplicationSettings.CustomersFileURL, HttpCompletionOption.ResponseHeadersRead))
                    {
                        // An error status (not found, server error) is a failed download: its page
                        // is not saved as the customers file.
                        l_hrmResponse.EnsureSuccessStatusCode();

                        using (System.IO.Stream l_sReader = await l_hrmResponse.Content.ReadAsStreamAsync())
                        {
                            // File.OpenWrite does not truncate an existing file. The previous file
                            // was deleted earlier in GetCustomersSettingsFileAsync, so no stale
                            // bytes remain after the copy.
                            using (System.IO.FileStream l_sToWrite = System.IO.File.OpenWrite(ApplicationSettings.CustomersFilePath))
                            {
                                await l_sReader.CopyToAsync(l_sToWrite);
                            }
                        }
                    }
                }
            }
            catch (Exception l_eException)
            {
                // Any network, status, stream or file error ends up here and is shown as the
                // download failure.
                DownloadFailedMessage = l_eException.Message;
                IsDownloadFailed = true;
                l_bOperationSucceed = false;
            }
            return l_bOperationSucceed;
        }

        /// <summary>
        /// Launches the copy from the file of the customers' information in the resources of the application
        /// </summary>
        /// <returns>Asynchronous task</returns>
        private async Task<bool> GetCustomersFromResourcesAsync()
        {
            DownloadPhaseDescription = Resources.CustomerSettingsFromResourcesLoading;

            // Get the assembly
            Assembly l_asmBelmeniaLib = typeof(CustomerSettingsDownloadPageViewModel).Assembly;

            // The resource name is the namespace-qualified path of the embedded file, so renaming
            // or moving that file changes it.
            try
            {
                using (System.IO.Stream l_sReader = l_asmBelmeniaLib.GetManifestResourceStream("BralaDex.Models.Customers.xlsx"))
                {
                    // File.OpenWrite does not truncate, which relies on the earlier deletion of the
                    // saved file.
                    using (System.IO.FileStream l_sToWrite = System.IO.File.OpenWrite(ApplicationSettings.CustomersFilePath))
                    {
                        await l_sReader.CopyToAsync(l_sToWrite);
                    }
                }
            }
            catch (Exception l_eException)
            {
                // A missing resource or a file that cannot be written is shown as the failure.
                DownloadFailedMessage = l_eException.Message;
                IsDownloadFailed = true;
                return false;
            }
            return true;
        }
    }
}
