using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Input;
using Acr.UserDialogs;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using BralaDex.Properties;
using BralaDex.Services;
using Rebex.Net;

namespace BralaDex.ViewModels
{
    /// <summary>
    /// ViewModel for BackupRestorePage view
    /// </summary>
    public class BackupRestorePageViewModel : SendDataPageViewModelBase
    {
        #region Constantes

        /// <summary>
        /// Backup folder name
        /// </summary>
        private const string BACKUP_FOLDER_NAME = "Backup";

        #endregion

        #region Attributes

        /// <summary>
        /// Encapsulation of the IsSendDatabaseVisible property
        /// </summary>
        private bool m_bIsSendDatabaseVisible = default;

        /// <summary>
        /// Encapsulation of the SendDatabaseProgress property
        /// </summary>
        private double m_dSendDatabaseProgress = default;

        /// <summary>
        /// Encapsulation of the SendDatabaseStateSvg property
        /// </summary>
        private string m_strSendDatabaseStateSvg = SVG_WORKING;

        /// <summary>
        /// Encapsulation of the HasBackupStarted property
        /// </summary>
        private bool m_bHasBackupStarted = default;

        /// <summary>
        /// Encapsulation of the IsBackupTerminated property
        /// </summary>
        private bool m_bIsBackupTerminated = default;

        /// <summary>
        /// Encapsulation of the IsReceiveDatabaseVisible property
        /// </summary>
        private bool m_bIsReceiveDatabaseVisible = default;

        /// <summary>
        /// Encapsulation of the ReceiveDatabaseProgress property
        /// </summary>
        private double m_dReceiveDatabaseProgress = default;

        /// <summary>
        /// Encapsulation of the ReceiveDatabaseStateSvg property
        /// </summary>
        private string m_strReceiveDatabaseStateSvg = SVG_WORKING;

        /// <summary>
        /// Encapsulation of the HasRestoreStarted property
        /// </summary>
        private bool m_bHasRestoreStarted = default;

        /// <summary>
        /// Encapsulation of the IsRestoreTerminated property
        /// </summary>
        private bool m_bIsRestoreTerminated = default;

        #endregion

        #region Properties

        /// <summary>
        /// Indicates Wheter the area to send the backup is visible or not
        /// </summary>
        public bool IsSendDatabaseVisible
        {
            get => m_bIsSendDatabaseVisible;
            private set => Set(ref m_bIsSendDatabaseVisible, value);
        }

        /// <summary>
        /// Progression of the Database sending
        /// </summary>
        public double SendDatabaseProgress
        {
            get => m_dSendDatabaseProgress;
            private set => Set(ref m_dSendDatabaseProgress, value);
        }

        /// <summary>
        /// State SVG of Database task (to send)
        /// </summary>
        public string SendDatabaseStateSvg
        {
            get => m_strSendDatabaseStateSvg;
            private set => Set(ref m_strSendDatabaseStateSvg, value);
        }

        /// <summary>
        /// Indicates Wheter the area to receive the backup is visible or not
        /// </summary>
        public bool IsReceiveDatabaseVisible
        {
            get => m_bIsReceiveDatabaseVisible;
            private set => Set(ref m_bIsReceiveDatabaseVisible, value);
        }

        /// <summary>
        /// Progression of the Database receiving
        /// </summary>
        public double ReceiveDatabaseProgress
        {
            get => m_dReceiveDatabaseProgress;
            private set => Set(ref m_dReceiveDatabaseProgress, value);
        }

        /// <summary>
        /// State SVG of Database task (to receive)
        /// </summary>
        public string ReceiveDatabaseStateSvg
        {
            get => m_strReceiveDatabaseStateSvg;
            private set => Set(ref m_strReceiveDatabaseStateSvg, value);
        }

        /// <summary>
        /// Command to start the sending of the backup
        /// </summary>
        public ICommand StartBackup { get; private set; }

        /// <summary>
        /// Command to start the Receiving of the backup file to restore 
        /// </summary>
        public ICommand StartRestore { get; private set; }

        /// <summary>
        /// Backup has started
        /// </summary>
        private bool HasBackupStarted
        {
            get => m_bHasBackupStarted;
            set
            {
                // Set returns true only when the value actually changes, so commands are
                // re-queried only on real transitions.
                if (Set(ref m_bHasBackupStarted, value))
                {
                    UpdateButtonsState();
                }
            }
        }

        /// <summary>
        /// Backup has terminated
        /// </summary>
        private bool IsBackupTerminated
        {
            get => m_bIsBackupTerminated;
            set
            {
                if (Set(ref m_bIsBackupTerminated, value))
                {
                    UpdateButtonsState();
                }
            }
        }

        /// <summary>
        /// Restore has started
        /// </summary>
        private bool HasRestoreStarted
        {
            get => m_bHasRestoreStarted;
            set
            {
                if (Set(ref m_bHasRestoreStarted, value))
                {
                    UpdateButtonsState();
                }
            }
        }

        /// <summary>
        /// Restore has terminated
        /// </summary>
        private bool IsRestoreTerminated
        {
            get => m_bIsRestoreTerminated;
            set
            {
                if (Set(ref m_bIsRestoreTerminated, value))
                {
                    UpdateButtonsState();
                }
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Public constructor
        /// </summary>
        public BackupRestorePageViewModel() : base()
        {
            // Each step runs only if all previous steps succeeded. A failure skips the remaining
            // steps, but the terminated flag is still set below.
            StartBackup = new RelayCommand(async () =>
            {
                // Make the progress bar visible, showing the backup is starting
                HasBackupStarted = true;
                IsGlobalProgressVisible = true;

                bool l_bOperationSucceed = true;
                if (l_bOperationSucceed)
                {
                    l_bOperationSucceed = await ConnectAsync(true);
                }

                if (l_bOperationSucceed)
                {
                    l_bOperationSucceed = await LoginAsync(true);
                }

                if (l_bOperationSucceed)
                {
                    l_bOperationSucceed = await SFTPSendDatabaseAsync();
                }

                if (l_bOperationSucceed)
                {
                    l_bOperationSucceed = await DisconnectAsync();
                }

                // This is set whether or not the steps succeeded, and it re-enables page closing.
                // HasBackupStarted stays true, so neither start command can run again until the
                // state is reset.
                IsBackupTerminated = true;
            }, () => !HasBackupStarted && !HasRestoreStarted);

            // The user confirms before any state changes. Cancelling leaves every flag untouched,
            // so both commands stay available.
            StartRestore = new RelayCommand(async () =>
            {
                // Ask user if sure 
                bool l_bAnswer = await UserDialogs.Instance.ConfirmAsync(Resources.BackupRestoreConfirmRestore, Resources.BackupRestoreConfirmRestoreTitle, Resources.OK, Resources.Cancel);
                if (!l_bAnswer)
                {
                    return;
                }

                // Make the progress bar visible, showing the restore is starting
                HasRestoreStarted = true;
                IsGlobalProgressVisible = true;

                bool l_bOperationSucceed = true;
                if (l_bOperationSucceed)
                {
                    l_bOperationSucceed = await ConnectAsync(true);
                }

                if (l_bOperationSucceed)
                {
                    l_bOperationSucceed = await LoginAsync(true);
                }

                if (l_bOperationSucceed)
                {
                    l_bOperationSucceed = await SFTPReceiveDatabaseAsync();
                }

                if (l_bOperationSucceed)
                {
                    l_bOperationSucceed = await DisconnectAsync();
                }

                // This is set whether or not the steps succeeded, and it re-enables page closing.
                // HasRestoreStarted stays true until the state is reset.
                IsRestoreTerminated = true;
            }, () => !HasBackupStarted && !HasRestoreStarted);
        }

        #endregion

        #region Private methods



        /// <summary>
        /// Update state of start rest and start send buttons
        /// </summary>
        private void UpdateButtonsState()
        {
            ((RelayCommand)StartBackup).RaiseCanExecuteChanged();
            ((RelayCommand)StartRestore).RaiseCanExecuteChanged();
            ((RelayCommand)ClosePage).RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Send Database File
        /// </summary>
        /// <returns></returns>
        private async Task<bool> SFTPSendDatabaseAsync()
        {
            // Show Data File panel
            IsSendDatabaseVisible = true;

            // The remote path is navigated in order: Inspections, then the optional subfolder,
            // then Backup.
            try
            {
                // Go To Inspection Directory
                await SFTPGoToDirectoryAsync("Inspections");

                // if has subfolder -> go to and make it 
                if (!string.IsNullOrEmpty(ApplicationSettings.SFTPSubfolderName))
                {
                    await SFTPGoToDirectoryAsync(ApplicationSettings.SFTPSubfolderName);
                }

                // Go to Back directory
                await SFTPGoToDirectoryAsync(BACKUP_FOLDER_NAME);

                // Get Backup file name
                string l_strFileName = string.Format(CultureInfo.InvariantCulture, "{0:yyyyMMdd_HHmmss}.db3", DateTime.Now);

                // Upload the database file
                await m_sftpConnection.PutFileAsync(App.Locator.DataProvider.DatabaseFilePath, l_strFileName);
            }
            catch (Exception l_eException)
            {
                // Show fail message 
                SendDatabaseStateSvg = SVG_FAILED;
                ShowError(Resources.SendDataDataFilesUploadFailed, l_eException);

                // Disconnect
                try
                {
                    // Disconnecting after a failure is best effort. Its own exception is
                    // swallowed, so the original error is the one shown.
                    await m_sftpConnection.DisconnectAsync();
                }
                catch
                {
                    // Not blocking if fail
                }

                // Operation Failed
                return false;
            }

            // Show success message
            SendDatabaseProgress = 1;
            // Progress is forced to 1 on success, whatever the last transfer event reported.
            SendDatabaseStateSvg = SVG_SUCCEED;

            return true;
        }

        /// <summary>
        /// Receive Database File from backup
        /// </summary>
        /// <returns></returns>
        private async Task<bool> SFTPReceiveDatabaseAsync()
        {
            // Show Data File panel
            IsReceiveDatabaseVisible = true;

            // The order matters. The current database is backed up locally, then deleted, and only
            // then downloaded. A failure after the backup puts that local backup back.
            string l_strLocalBackupFilePath = null;
            try
            {
                // Go To Inspection Directory
                await SFTPGoToDirectoryAsync("Inspections");

                // if has subfolder -> go to and make it 
                if (!string.IsNullOrEmpty(ApplicationSettings.SFTPSubfolderName))
                {
                    await SFTPGoToDirectoryAsync(ApplicationSettings.SFTPSubfolderName);
                }

                // Go to Back directory
                await SFTPGoToDirectoryAsync(BACKUP_FOLDER_NAME);

                // Do a backup of current database
                l_strLocalBackupFilePath = await App.Locator.DataProvider.BackupDatabaseAsync();

                // Delete current database
                await App.Locator.DataProvider.DeleteDatabaseAsync();

                // Tell the view models that we've dropped the data
                MessengerInstance.Send(new NotificationMessage(this, NotificationMessages.CleanDataTerminated));

                // Download the database file to restore
                await m_sftpConnection.GetFileAsync("DataToRestore.db3", App.Locator.DataProvider.DatabaseFilePath);

                // Tell every ViewModel they have to reload their data
                MessengerInstance.Send(new NotificationMessage(this, NotificationMessages.ReloadDataRequired));
            }
            catch (Exception l_eException)
            {
                // Show fail message 
                ReceiveDatabaseStateSvg = SVG_FAILED;
                ShowError(Resources.BackupRestoreDownloadDatabaseFailed, l_eException);

                // Put the current database back from its local backup, and reload it
                if (l_strLocalBackupFilePath != null)
                {
                    System.IO.File.Copy(l_strLocalBackupFilePath, App.Locator.DataProvider.DatabaseFilePath, true);
                    MessengerInstance.Send(new NotificationMessage(this, NotificationMessages.ReloadDataRequired));
                }

                // Disconnect
                try
                {
                    // Disconnecting after a failure is best effort. Its own exception is
                    // swallowed, so the original error is the one shown.
                    await m_sftpConnection.DisconnectAsync();
                }
                catch
                {
                    // Not blocking if fail
                }

                // Operation Failed
                return false;
            }

            // Show success message
            ReceiveDatabaseProgress = 1;
            ReceiveDatabaseStateSvg = SVG_SUCCEED;

            return true;
        }

        /// <summary>
        /// Overriden method
        /// </summary>
        protected override void m_sftpConnection_TransferProgressChanged(object sender, SftpTransferProgressChangedEventArgs p_stpceaArgs)
        {
            // Update the progress of the data sending
            if (HasBackupStarted)
            {
                // ProgressPercentage runs from 0 to 100 and is scaled to the 0 to 1 range, for
                // example 42 becomes 0.42.
                SendDatabaseProgress = p_stpceaArgs.ProgressPercentage / 100.0;
            }

            // Both flags cannot be true together, because each start command requires that neither
            // operation has started.
            if (HasRestoreStarted)
            {
                ReceiveDatabaseProgress = p_stpceaArgs.ProgressPercentage / 100.0;
            }

        }

        /// <summary>
        /// Overriden method
        /// </summary>
        protected override bool IsClosePageCommandEnabled()
        {
            // Closing is blocked only while an operation is running, meaning it has started but
            // not terminated.
            if (HasBackupStarted && !IsBackupTerminated)
            {
                return false;
            }

            if (HasRestoreStarted && !IsRestoreTerminated)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Override method
        /// </summary>
        /// <returns></returns>
        protected override async Task ResetMessageReceivedAsync()
        {
            // Mother
            await base.ResetMessageReceivedAsync();

            // Hide Sample panel 
            IsSendDatabaseVisible = false;
            // Panels, icons and progress return to their initial state so the page can be reused.
            SendDatabaseStateSvg = SVG_WORKING;
            SendDatabaseProgress = 0;

            IsReceiveDatabaseVisible = false;
            ReceiveDatabaseStateSvg = SVG_WORKING;
            ReceiveDatabaseProgress = 0;

            // The flags are reset last. Each change triggers UpdateButtonsState, which re-enables
            // both start commands and page closing.
            HasBackupStarted = false;
            IsBackupTerminated = false;
            HasRestoreStarted = false;
            IsRestoreTerminated = false;
        }

        #endregion
    }
}
