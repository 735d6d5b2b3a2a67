using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using BralaDex.Models;
using BralaDex.Services;
using Rebex.IO;
using Rebex.Net;
using SharpCifs.Smb;
using SharpCifs.Util.Sharpen;

namespace BralaDex.ViewModels
{
    /// <summary>
    /// View-Model of the <see cref="Views.SendDataPage"/>.
    /// </summary>
    public class SendDataPageViewModel : SendDataPageViewModelBase
    {
        #region Members

        private string m_strPrepareDataStateSvg = SVG_WORKING;
        private bool m_bIsPrepareDataVisible = false;
        private double m_dPrepareDataProgress = 0.0;

        private string m_strSendDataFilesStateSvg = SVG_WORKING;
        private bool m_bIsSendDataFilesVisible = false;
        private double m_dSendDataFilesProgress = 0.0;

        private string m_strSendPicturesStateSvg = SVG_WORKING;
        private bool m_bIsSendPicturesVisible = false;
        private double m_dSendPicturesProgress = 0.0;

        private bool m_bIsStartCleanVisible = false;
        private bool m_bIsCleanVisible = false;
        private string m_strCleanStateSvg = SVG_WORKING;

        private bool m_bHasSendStarted = false;
        private bool m_bIsSendTerminated = false;
        private bool m_bHasCleanStarted = false;
        private bool m_bIsCleanTerminated = false;

        private bool m_bIsSendingDataFiles = false;
        private bool m_bIsSendingPictures = false;
        private int m_nDataFilesCount;
        private int m_nPictureFilesCount;

        #endregion Members

        /// <summary>
        /// Constructor
        /// </summary>
        public SendDataPageViewModel()
            : base()
        {
            // The base constructor has already created an Sftp instance and hooked its progress
            // event; this replaces it, so the base instance is left unused and only this one is
            // read by the helpers.
            m_sftpConnection = new Sftp();
            m_sftpConnection.TransferProgressChanged += m_sftpConnection_TransferProgressChanged;

            App.Locator.DataProvider.PrepareDataProgressChanged += DataProvider_PrepareDataProgressChanged;

            // Each step runs only if all earlier steps succeeded, so the first failure stops the
            // chain, leaves its own failed icon and error shown, and later steps stay hidden. The
            // order matters: the folder must be cleared before preparing, and login and uploads
            // need the connection.
            StartSendData = new RelayCommand(
                async () =>
                {
                    HasSendStarted = true;
                    IsGlobalProgressVisible = true;

                    bool bSucceed = true;

                    if (bSucceed)
                        bSucceed = await ClearToSendFolderAsync();

                    if (bSucceed)
                        bSucceed = await PrepareDataAsync();

                    if (bSucceed)
                        bSucceed = await ConnectAsync();

                    if (bSucceed)
                        bSucceed = await LoginAsync();

                    if (bSucceed)
                        bSucceed = await SendDataFilesAsync();

                    if (bSucceed)
                        bSucceed = await SendPicturesAsync();

                    if (bSucceed)
                        bSucceed = await DisconnectAsync();

                    // Cleaning is only offered after a fully successful send, so local data is
                    // never wiped after a failed transfer.
                    IsStartCleanVisible = bSucceed;
                    // Set even on failure so the close command becomes available again; the send
                    // command stays disabled until a reset message clears HasSendStarted.
                    IsSendTerminated = true;
                },
                () =>
                {
                    return !HasSendStarted;
                });

            StartCleanData = new RelayCommand(
                async () =>
                {
                    // Nothing is marked as started if the user cancels, so the clean command stays
                    // enabled.
                    if (await Acr.UserDialogs.UserDialogs.Instance.ConfirmAsync(Properties.Resources.SendDataConfirmClean, Properties.Resources.SendDataConfirmCleanTitle, Properties.Resources.OK, Properties.Resources.Cancel) == false)
                        return;

                    HasCleanStarted = true;

                    await CleanDataAsync();
                },
                () =>
                {
                    return !HasCleanStarted;
                });

            // This replaces the close command built by the base constructor, so the base
            // IsClosePageCommandEnabled, which throws, is never called for this page.
            ClosePage = new RelayCommand(
                () =>
                {
                    App.Locator.NavigationServiceWithModal.ModalDismiss();

                    MessengerInstance.Send(new NotificationMessage(this, NotificationMessages.SendDataPageClosed));
                },
                () =>
                {
                    // Closing is blocked while a send or a clean is in progress; before either
                    // starts, or after it ends, the page can be closed.
                    if (HasSendStarted && !IsSendTerminated) return false;
                    if (HasCleanStarted && !IsCleanTerminated) return false;
                    return true;
                });
        }

        /// <summary>
        /// The page opens again: every step returns to its initial state.
        /// </summary>
        protected override async Task ResetMessageReceivedAsync()
        {
            // Connection, login, disconnection and error steps, and the disconnect; awaited before
            // the started and terminated flags are reset, so the send and clean commands are
            // re-enabled only after the disconnect completes or fails.
            await base.ResetMessageReceivedAsync();

            IsPrepareDataVisible = false;
            PrepareDataStateSvg = SVG_WORKING;

            IsSendDataFilesVisible = false;
            SendDataFilesProgress = 0.0;
            SendDataFilesStateSvg = SVG_WORKING;

            IsSendPicturesVisible = false;
            SendPicturesProgress = 0.0;
            SendPicturesStateSvg = SVG_WORKING;

            IsStartCleanVisible = false;
            IsCleanVisible = false;
            CleanStateSvg = SVG_WORKING;

            HasSendStarted = false;
            IsSendTerminated = false;

            HasCleanStarted = false;
            IsCleanTerminated = false;
        }


        #region Properties

        /// <summary>
        /// Indicates if the data preparation view should be displayed in the current page
        /// </summary>
        public bool IsPrepareDataVisible { get => m_bIsPrepareDataVisible; private set => Set(ref m_bIsPrepareDataVisible, value); }

        /// <summary>
        /// The progress value associated to the destination data preparation
        /// </summary>
        public double PrepareDataProgress { get => m_dPrepareDataProgress; private set => Set(ref m_dPrepareDataProgress, value); }

        /// <summary>
        /// The name of the SVG associated to the destination data preparation
        /// </summary>
        public string PrepareDataStateSvg { get => m_strPrepareDataStateSvg; private set => Set(ref m_strPrepareDataStateSvg, value); }

        /// <summary>
        /// Indicates if the data sending view should be displayed in the current page
        /// </summary>
        public bool IsSendDataFilesVisible { get => m_bIsSendDataFilesVisible; private set => Set(ref m_bIsSendDataFilesVisible, value); }

        /// <summary>
        /// The progress value associated to the destination data sending
        /// </summary>
        public double SendDataFilesProgress { get => m_dSendDataFilesProgress; private set => Set(ref m_dSendDataFilesProgress, value); }

        /// <summary>
        /// The name of the SVG associated to the destination data sending
        /// </summary>
        public string SendDataFilesStateSvg { get => m_strSendDataFilesStateSvg; private set => Set(ref m_strSendDataFilesStateSvg, value); }

        /// <summary>
        /// Indicates if the pictures sending view should be displayed in the current page
        /// </summary>
        public bool IsSendPicturesVisible { get => m_bIsSendPicturesVisible; private set => Set(ref m_bIsSendPicturesVisible, value); }

        /// <summary>
        /// The progress value associated to the pictures data sending
        /// </summary>
        public double SendPicturesProgress { get => m_dSendPicturesProgress; private set => Set(ref m_dSendPicturesProgress, value); }

        /// <summary>
        /// The name of the SVG associated to the pictures data sending
        /// </summary>
        public string SendPicturesStateSvg { get => m_strSendPicturesStateSvg; private set => Set(ref m_strSendPicturesStateSvg, value); }

        /// <summary>
        /// Indicates if the start cleaning button should be displayed in the current page
        /// </summary>
        public bool IsStartCleanVisible { get => m_bIsStartCleanVisible; private set => Set(ref m_bIsStartCleanVisible, value); }

        /// <summary>
        /// Indicates if the cleaning view should be displayed in the current page
        /// </summary>
        public bool IsCleanVisible { get => m_bIsCleanVisible; private set => Set(ref m_bIsCleanVisible, value); }

        /// <summary>
        /// The name of the SVG associated to the data cleaning
        /// </summary>
        public string CleanStateSvg { get => m_strCleanStateSvg; private set => Set(ref m_strCleanStateSvg, value); }

        /// <summary>
        /// The action to execute when want to start sending datas
        /// </summary>
        public ICommand StartSendData { get; private set; }

        /// <summary>
        /// The action to execute when want to start cleaning datas
        /// </summary>
        public ICommand StartCleanData { get; private set; }

        /// <summary>
        /// Indicates if sending has been started
        /// </summary>
        private bool HasSendStarted
        {
            get => m_bHasSendStarted;
            set
            {
                // Set returns true only when the value changes, so command state is re-evaluated
                // only on a real transition.
                if (Set(ref m_bHasSendStarted, value))
                {
                    // Need to update command enability
                    ((RelayCommand)StartSendData).RaiseCanExecuteChanged();
                    ((RelayCommand)ClosePage).RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Indicates if datas sending has terminated
        /// </summary>
        private bool IsSendTerminated
        {
            get => m_bIsSendTerminated;
            set
            {
                if (Set(ref m_bIsSendTerminated, value))
                {
                    // Need to update command enability
                    ((RelayCommand)StartSendData).RaiseCanExecuteChanged();
                    ((RelayCommand)ClosePage).RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Indicates if cleaning has been started
        /// </summary>
        private bool HasCleanStarted
        {
            get => m_bHasCleanStarted;
            set
            {
                if (Set(ref m_bHasCleanStarted, value))
                {
                    // Need to update command enability
                    ((RelayCommand)StartCleanData).RaiseCanExecuteChanged();
                    ((RelayCommand)ClosePage).RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Indicates if datas cleaning has terminated
        /// </summary>
        private bool IsCleanTerminated
        {
            get => m_bIsCleanTerminated;
            set
            {
                if (Set(ref m_bIsCleanTerminated, value))
                {
                    // Need to update command enability
                    ((RelayCommand)StartCleanData).RaiseCanExecuteChanged();
                    ((RelayCommand)ClosePage).RaiseCanExecuteChanged();
                }
            }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Always returns true: a missing folder counts as already clear, and deletion errors are
        /// swallowed.
        /// </summary>
        private async Task<bool> ClearToSendFolderAsync()
        {
            if (!Directory.Exists(App.Locator.DataProvider.ToSendFolderPath))
                return true;

            var diToSend = new DirectoryInfo(App.Locator.DataProvider.ToSendFolderPath);

            // Each subfolder left by an earlier run is deleted; loose files in the to-send folder
            // are kept, they are not sent. Deletion errors are swallowed.
            foreach (var diFolder in diToSend.GetDirectories())
            {
                // Need to run this synchronuously because it freezes on Windows
                await Task.Run(() =>
                {
                    try
                    {
                        diFolder.Delete(true);
                    }
                    catch { }
                });
            }

            return true;
        }

        /// <summary>
        /// Method used to prepare datas to send
        /// </summary>
        /// <returns>If some errors occurred during preparation, false; true otherwise</returns>
        private async Task<bool> PrepareDataAsync()
        {
            IsPrepareDataVisible = true;

            // Cleared first so a failed preparation leaves no folder from an earlier run for the
            // upload steps.
            m_diLocal = null;

            try
            {
                await App.Locator.PicturesManager.DeleteMarkedPicturesAsync();
                string strLocalFolderPath = await App.Locator.DataProvider.PrepareDataToSendAsync();
                m_diLocal = new DirectoryInfo(strLocalFolderPath);
            }
            catch (Exception exError)
            {
                PrepareDataStateSvg = SVG_FAILED;

                ShowError(Properties.Resources.SendDataPrepareDataFailed, exError);
                return false;
            }

            PrepareDataStateSvg = SVG_SUCCEED;

            return true;
        }

        /// <summary>
        /// Method used to send data files
        /// </summary>
        /// <returns>If some errors occurred during data files sending, false; true otherwise</returns>
        private async Task<bool> SendDataFilesAsync()
        {
            IsSendDataFilesVisible = true;

            // This flag routes shared progress events to this step's bar; the finally block resets
            // it on both success and failure.
            m_bIsSendingDataFiles = true;
            try
            {
                if (IsSFTP)
                    await SFTPSendDataFilesAsync();
                else
                    await SMBSendDataFilesAsync();
            }
            catch (Exception exError)
            {
                SendDataFilesStateSvg = SVG_FAILED;

                ShowError(Properties.Resources.SendDataDataFilesUploadFailed, exError);

                // Protect every disconnection in case of SMB because it could have throw error
                try { await m_sftpConnection.DisconnectAsync(); }
                catch { }

                return false;
            }
            finally
            {
                m_bIsSendingDataFiles = false;
            }

            // Forced to full on success because per-file increments or SFTP percentages may not
            // add up to exactly 1.0.
            SendDataFilesProgress = 1.0;

            SendDataFilesStateSvg = SVG_SUCCEED;

            return true;
        }

        private async Task SFTPSendDataFilesAsync()
        {
            // Data goes under Inspections and then the optional subfolder, each created if
            // missing; the remote working directory stays there for the picture upload.
            await SFTPGoToDirectoryAsync("Inspections");
            if (!string.IsNullOrEmpty(ApplicationSettings.SFTPSubfolderName))
                await SFTPGoToDirectoryAsync(ApplicationSettings.SFTPSubfolderName);

            await m_sftpConnection.UploadAsync(
                    localPath: m_diLocal.FullName,
                    remotePath: ".",
                    traversalMode: TraversalMode.Recursive,
                    transferMethod: TransferMethod.Move,
                    actionOnExistingFiles: ActionOnExistingFiles.ThrowException);
        }

        private async Task SMBSendDataFilesAsync()
        {
            SendDataFilesProgress = 0.0;
            // The count must be reset before counting, since CountFolderFiles adds to it and a
            // reset send would otherwise grow the total.
            m_nDataFilesCount = 0;

            await CountFolderFiles(m_diLocal, true);

            // Moving the folder itself creates a remote folder named after the local prepared
            // folder under the share, matching the SFTP layout only when the subfolder setting is
            // used.
            await SMBCopyMoveFolderContentAsync(m_diLocal, m_sfSMBFolder, true);
        }
        

        /// <summary>
        /// Method used to send pictures
        /// </summary>
        /// <returns>If some errors occurred during pictures sending, false; true otherwise</returns>
        private async Task<bool> SendPicturesAsync()
        {
            IsSendPicturesVisible = true;

            m_bIsSendingPictures = true;
            try
            {
                if (IsSFTP)
                    await SFTPSendPicturesAsync();
                else
                    await SMBSendPicturesAsync();
            }
            catch (Exception exError)
            {
                SendPicturesStateSvg = SVG_FAILED;

                ShowError(Properties.Resources.SendDataPicturesUploadFailed, exError);

                // Protect every disconnection in case of SMB because it could have throw error
                try { await m_sftpConnection.DisconnectAsync(); }
                catch { }

                return false;
            }
            finally
            {
                m_bIsSendingPictures = false;
            }

            SendPicturesProgress = 1.0; // Lie a little to succeed

            SendPicturesStateSvg = SVG_SUCCEED;

            return true;
        }

        private async Task SFTPSendPicturesAsync()
        {
            // Pictures go into a remote folder named after the prepared data folder, relative to
            // the working directory left by the data upload, so this must run after
            // SFTPSendDataFilesAsync.
            await SFTPGoToDirectoryAsync(m_diLocal.Name);

            string strPicturesPath = await App.Locator.PicturesManager.GetPicturesFolderPathAsync();
            await m_sftpConnection.UploadAsync(
                    localPath: strPicturesPath,
                    remotePath: ".",
                    traversalMode: TraversalMode.Recursive,
                    transferMethod: TransferMethod.Copy,
                    actionOnExistingFiles: ActionOnExistingFiles.ThrowException);
        }

        private async Task SMBSendPicturesAsync()
        {
            string strPicturesPath = await App.Locator.PicturesManager.GetPicturesFolderPathAsync();
            var l_diPictures = new DirectoryInfo(strPicturesPath);

            // The picture root folder is placed inside the data folder named after m_diLocal,
            // matching the SFTP layout.
            var l_sfDestination = new SmbFile(m_sfSMBFolder, SMBFolderName(m_diLocal.Name));

            SendPicturesProgress = 0.0;
            m_nPictureFilesCount = 0;

            await CountFolderFiles(l_diPictures, false);

            await SMBCopyMoveFolderContentAsync(l_diPictures, l_sfDestination, false);
        }
        

        /// <summary>
        /// Method used to clean all inspection datas
        /// </summary>
        /// <returns>Task</returns>
        private async Task CleanDataAsync()
        {
            IsCleanVisible = true;

            try
            {
                // The database is deleted before the pictures; if deleting the database fails, the
                // pictures are kept. If emptying the pictures fails, the database is already gone.
                await App.Locator.DataProvider.DeleteDatabaseAsync();

                await App.Locator.PicturesManager.EmptyPicturesFolderAsync();
            }
            catch (Exception exError)
            {
                CleanStateSvg = SVG_FAILED;

                ShowError(Properties.Resources.SendDataDataCleaningFailed, exError);
                // On failure the clean command stays disabled, because HasCleanStarted is already
                // set, but the page can be closed.
                IsCleanTerminated = true;
                return;
            }

            CleanStateSvg = SVG_SUCCEED;

            IsCleanTerminated = true;

            MessengerInstance.Send(new NotificationMessage(this, NotificationMessages.CleanDataTerminated));
        }

        #endregion Methods

        #region Handlers

        /// <summary>
        /// Event received when data preparing progress changed
        /// </summary>
        /// <param name="sender">The event sender</param>
        /// <param name="p_pceaArgs">Contains the event data</param>
        private void DataProvider_PrepareDataProgressChanged(object sender, ProgressChangedEventArgs p_pceaArgs)
        {
            // The provider reports 0 to 100; the bar expects 0.0 to 1.0, so 50 becomes 0.5.
            PrepareDataProgress = p_pceaArgs.ProgressPercentage / 100.0;
        }

        /// <summary>
        /// Event received when Sftp file transfer progress changed
        /// </summary>
        /// <param name="sender">The event sender</param>
        /// <param name="p_stpceaArgs">Contains the event data</param>
        protected override void m_sftpConnection_TransferProgressChanged(object sender, SftpTransferProgressChangedEventArgs p_stpceaArgs)
        {
            // Both flags are never set at the same time, since the two send steps run one after
            // the other.
            if (m_bIsSendingDataFiles)
                SendDataFilesProgress = p_stpceaArgs.ProgressPercentage / 100.0;

            if (m_bIsSendingPictures)
                SendPicturesProgress = p_stpceaArgs.ProgressPercentage / 100.0;
        }

        protected override void IncSMBSendFilesProgress()
        {
            // Each file adds an equal share, for example 4 files add 0.25 each. The bar is raised
            // before the copy, so it reaches 1.0 when the last file starts. A zero count is
            // skipped to avoid dividing by zero.
            if (m_bIsSendingDataFiles && m_nDataFilesCount > 0)
                SendDataFilesProgress += 1.0 / m_nDataFilesCount;

            if (m_bIsSendingPictures && m_nPictureFilesCount > 0)
                SendPicturesProgress += 1.0 / m_nPictureFilesCount;
        }

        #endregion Handlers

        #region Methods

        /// <summary>
        /// Adds recursively to the running total, so the caller must reset the counter first;
        /// subfolders are counted at every depth.
        /// </summary>
        private async Task CountFolderFiles(DirectoryInfo p_diRoot, bool p_bData)
        {
            int nCount = p_diRoot.GetFiles().Length;
            
            if (p_bData)
                m_nDataFilesCount += nCount;
            else
                m_nPictureFilesCount += nCount;

            foreach (var l_diCurrent in p_diRoot.GetDirectories())
            {
                await CountFolderFiles(l_diCurrent, p_bData);
            }
        }

        #endregion Methods
    }
}
