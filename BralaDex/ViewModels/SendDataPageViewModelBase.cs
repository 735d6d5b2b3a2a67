/*
 * Runs the connect, login and disconnect steps shared by the send pages, over either SFTP or SMB,
 * and supplies the helpers that walk remote folders and copy local files. For each step it shows
 * the step's view, runs the SFTP or SMB variant, and sets the step's state to Succeed or Failed.
 * On failure it fills the error frame through ShowError and returns false, so a caller can stop
 * its chain of steps. The Sftp session and the SMB folder live in fields: connect creates them,
 * login may move the SMB folder down to a subfolder, and subclasses send files through them before
 * disconnect. Subclasses supply close-page enablement, the progress handlers and extra reset work,
 * and a ResetSFTPPages notification returns the steps to their initial state.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight;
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
    /// Base class for the send pages; the protocol is chosen on each call through IsSFTP.
    /// </summary>
    public class SendDataPageViewModelBase : ViewModelBase
    {
        #region Constants

        /// <summary>
        /// State names bound to each step's icon: a step starts as Working and ends as Succeed or
        /// Failed.
        /// </summary>
        protected const string SVG_WORKING = "Working";
        protected const string SVG_SUCCEED = "Succeed";
        protected const string SVG_FAILED = "Failed";

        #endregion Constants

        #region Members

        private string m_strConnectStateSvg = SVG_WORKING;
        private string m_strLoginStateSvg = SVG_WORKING;
        private string m_strDisconnectStateSvg = SVG_WORKING;

        private bool m_bIsGlobalProgressVisible = false;
        private bool m_bIsConnectVisible = false;
        private bool m_bIsLoginVisible = false;
        private bool m_bIsDisconnectVisible = false;

        private bool m_bIsErrorVisible = false;
        private string m_strErrorTitle;
        private string m_strErrorDescription;

        /// <summary>
        /// One Sftp session shared by every SFTP step; the login, send and reset steps also
        /// disconnect it when they fail or reset in SMB mode, with any exception ignored.
        /// </summary>
        protected Sftp m_sftpConnection;
        /// <summary>
        /// Set by SMBConnectAsync to the server root; SMBLoginAsync may replace it with a
        /// subfolder, and the send steps copy under whichever folder it holds.
        /// </summary>
        protected SmbFile m_sfSMBFolder;

        /// <summary>
        /// Local folder to upload; it is not set here, so subclasses must assign it before any send
        /// step reads it.
        /// </summary>
        protected DirectoryInfo m_diLocal;

        #endregion Members

        /// <summary>
        /// Constructor
        /// </summary>
        public SendDataPageViewModelBase()
            : base()
        {
            m_sftpConnection = new Sftp();
            // The handler is virtual, so the subscription made here calls the subclass override.
            m_sftpConnection.TransferProgressChanged += m_sftpConnection_TransferProgressChanged;

            ClosePage = new RelayCommand(
                () =>
                {
                    App.Locator.NavigationServiceWithModal.ModalDismiss();

                    MessengerInstance.Send(new NotificationMessage(this, NotificationMessages.SendDataPageClosed));
                },
                () =>
                {
                    // The base version throws, so every subclass that keeps this command must
                    // override IsClosePageCommandEnabled.
                    return IsClosePageCommandEnabled();
                });

            MessengerInstance.Register<NotificationMessage>(
                this,
                async (p_nmMessage) =>
                {
                    // Other notifications are ignored; this one starts an asynchronous reset
                    // without waiting for it to finish.
                    if (p_nmMessage.Notification == NotificationMessages.ResetSFTPPages)
                    {
                        await ResetMessageReceivedAsync();
                    }
                });
        }
        

        #region Properties

        /// <summary>
        /// Indicates if the global activity indicator should be displayed in the current page
        /// </summary>
        public bool IsGlobalProgressVisible { get => m_bIsGlobalProgressVisible; protected set => Set(ref m_bIsGlobalProgressVisible, value); }

        /// <summary>
        /// Indicates if the connection view should be displayed in the current page
        /// </summary>
        public bool IsConnectVisible { get => m_bIsConnectVisible; protected set => Set(ref m_bIsConnectVisible, value); }

        /// <summary>
        /// The name of the SVG associated to the SFTP connection
        /// </summary>
        public string ConnectStateSvg { get => m_strConnectStateSvg; protected set => Set(ref m_strConnectStateSvg, value); }

        /// <summary>
        /// Indicates if the login view should be displayed in the current page
        /// </summary>
        public bool IsLoginVisible { get => m_bIsLoginVisible; protected set => Set(ref m_bIsLoginVisible, value); }

        /// <summary>
        /// The name of the SVG associated to the SFTP login
        /// </summary>
        public string LoginStateSvg { get => m_strLoginStateSvg; protected set => Set(ref m_strLoginStateSvg, value); }

        /// <summary>
        /// Indicates if the disconnection view should be displayed in the current page
        /// </summary>
        public bool IsDisconnectVisible { get => m_bIsDisconnectVisible; protected set => Set(ref m_bIsDisconnectVisible, value); }

        /// <summary>
        /// The name of the SVG associated to the SFTP disconnection
        /// </summary>
        public string DisconnectStateSvg { get => m_strDisconnectStateSvg; protected set => Set(ref m_strDisconnectStateSvg, value); }

        /// <summary>
        /// Indicates if the error frame should be displayed in the current page
        /// </summary>
        public bool IsErrorVisible { get => m_bIsErrorVisible; protected set => Set(ref m_bIsErrorVisible, value); }

        /// <summary>
        /// The title of the error message
        /// </summary>
        public string ErrorTitle { get => m_strErrorTitle; private set => Set(ref m_strErrorTitle, value); }

        /// <summary>
        /// The description of the error message
        /// </summary>
        public string ErrorDescription { get => m_strErrorDescription; private set => Set(ref m_strErrorDescription, value); }

        /// <summary>
        /// The action to execute when want to close the page
        /// </summary>
        public ICommand ClosePage { get; protected set; }

        /// <summary>
        /// Indicates if the customer uses SFTP or SMB file exchange
        /// </summary>
        protected bool IsSFTP { get => (GetType().Name.StartsWith("Backup")) || (Customer.Current.FileExchangeProtocol == Customer.FileExchangeProtocols.SFTP); }

        #endregion Properties

        #region Methods

        /// <summary>
        /// p_bIsBackup only changes the SFTP path; in SMB mode it is ignored.
        /// </summary>
        protected async Task<bool> ConnectAsync(bool p_bIsBackup = false)
        {
            IsConnectVisible = true;

            // Connection

            try
            {
                // IsSFTP is read again on every call, so a change of customer protocol between
                // steps changes which variant runs.
                if (IsSFTP)
                    await SFTPConnectAsync(p_bIsBackup);
                else
                    await SMBConnectAsync();
            }
            catch (Exception exError)
            {
                ConnectStateSvg = SVG_FAILED;

                ShowError(Properties.Resources.SendDataConnectionFailed, exError);

                return false;
            }

            ConnectStateSvg = SVG_SUCCEED;

            return true;
        }

        private async Task SFTPConnectAsync(bool p_bIsBackup = false)
        {
            // The backup server is reached on the library's default port; the configured port
            // applies only to the normal server.
            if (p_bIsBackup)
                await m_sftpConnection.ConnectAsync(ApplicationSettings.BackupServerAddress);
            else
            {
                // The port is parsed with the invariant culture: "2222" connects on 2222, while an
                // empty or non-numeric value falls back to the default port.
                if (int.TryParse(ApplicationSettings.SFTPServerPort, NumberStyles.Integer, CultureInfo.InvariantCulture, out var nValue))
                    await m_sftpConnection.ConnectAsync(ApplicationSettings.SFTPServerAddress, nValue);
                else
                    await m_sftpConnection.ConnectAsync(ApplicationSettings.SFTPServerAddress);
            }
        }

        private async Task SMBConnectAsync()
        {
            string strServerPath = "smb://" + SMBFolderName(ApplicationSettings.SMBServerAddress);

            var auth = new NtlmPasswordAuthentication(ApplicationSettings.SMBUserDomain, ApplicationSettings.SMBUserName, ApplicationSettings.SMBPassword);
            // Only the SmbFile object is built here; the server is first reached when a later step
            // checks for or writes a remote file.
            m_sfSMBFolder = new SmbFile(strServerPath, auth);

            await Task.Delay(50); // To force an exception if connection cannot be made
        }


        protected async Task<bool> LoginAsync(bool p_bIsBackup = false)
        {
            IsLoginVisible = true;

            // Login

            try
            {
                if (IsSFTP)
                    await SFTPLoginAsync(p_bIsBackup);
                else
                    await SMBLoginAsync();
            }
            catch (Exception exError)
            {
                LoginStateSvg = SVG_FAILED;

                ShowError(Properties.Resources.SendDataLoginFailed, exError);
            
                // The shared session is disconnected in SMB mode as well, where it was never
                // connected; any exception is dropped so the login error stays the one shown.
                try { await m_sftpConnection.DisconnectAsync(); }
                catch { }

                return false;
            }

            LoginStateSvg = SVG_SUCCEED;

            return true;
        }

        private async Task SFTPLoginAsync(bool p_bIsBackup = false)
        {
            if (p_bIsBackup)
            {
                // Backup logins use the credentials stored on the customer item "Generic", not the
                // application settings.
                var customer = Customer.GetItem("Generic");
                await m_sftpConnection.LoginAsync(customer.SFTPUserName, customer.SFTPPassword);
            }
            else
                await m_sftpConnection.LoginAsync(ApplicationSettings.SFTPUserName, ApplicationSettings.SFTPPassword);
        }

        private async Task SMBLoginAsync()
        {
            // With no subfolder configured the SMB login step does nothing and succeeds, and files
            // go to the server root.
            if (string.IsNullOrEmpty(ApplicationSettings.SMBSubFolderName))
                return;

            // From here on m_sfSMBFolder points at the subfolder, which is created when it is
            // missing.
            m_sfSMBFolder = new SmbFile(m_sfSMBFolder, SMBFolderName(ApplicationSettings.SMBSubFolderName));
            if (!m_sfSMBFolder.Exists())
                await m_sfSMBFolder.MkDirAsync();
        }


        protected async Task<bool> DisconnectAsync()
        {
            IsDisconnectVisible = true;

            // Disconnection

            try
            {
                if (IsSFTP)
                    await SFTPDisconnectAsync();
                else
                    await SMBDisconnectAsync();
            }
            catch (Exception exError)
            {
                DisconnectStateSvg = SVG_FAILED;

                ShowError(Properties.Resources.SendDataDisconnectFailed, exError);
                return false;
            }

            DisconnectStateSvg = SVG_SUCCEED;

            return true;
        }

        private async Task SFTPDisconnectAsync()
        {
            await m_sftpConnection.DisconnectAsync();
        }

        private async Task SMBDisconnectAsync()
        {
            // SMB keeps no session open, so this step only waits and always succeeds.
            await Task.Delay(250);
        }


        protected void ShowError(string p_strTitle, Exception p_exError)
        {
            ErrorTitle = p_strTitle;
            // A null exception leaves the description null while the frame is still shown.
            var strMessages = p_exError?.Message;
            if (p_exError is AggregateException aeError)
            {
                var sbMessages = new StringBuilder();
                // At most two inner messages are joined: with three inner exceptions only the
                // first two appear, one per line.
                for (int i = 0; i < Math.Min(aeError.InnerExceptions.Count, 2); i++)
                {
                    if (i > 0)
                        sbMessages.Append(Environment.NewLine);
                    sbMessages.Append(aeError.InnerExceptions[i].Message);
                }
                strMessages = sbMessages.ToString();
            }
            ErrorDescription = strMessages;

            IsErrorVisible = true;
        }

        #endregion Methods

        #region SFTP

        /// <summary>
        /// Does nothing in SMB mode.
        /// </summary>
        private async Task GoToDirectoryAsync(string p_strDirectoryName)
        {
            if (IsSFTP)
                await SFTPGoToDirectoryAsync(p_strDirectoryName);
        }

        protected virtual void m_sftpConnection_TransferProgressChanged(object sender, SftpTransferProgressChangedEventArgs p_stpceaArgs)
        {
        }

        /// <summary>
        /// Paths are relative to the current remote directory, so calling it with "Inspections" and
        /// then "Sub" ends inside Inspections/Sub; an empty name leaves the directory unchanged.
        /// </summary>
        protected async Task SFTPGoToDirectoryAsync(string p_strDirectoryName)
        {
            if (string.IsNullOrEmpty(p_strDirectoryName))
                return;

            if (!await m_sftpConnection.DirectoryExistsAsync(p_strDirectoryName))
            {
                // Create the directory
                await m_sftpConnection.CreateDirectoryAsync(p_strDirectoryName);
            }
            await m_sftpConnection.ChangeDirectoryAsync(p_strDirectoryName);
        }

        #endregion SFTP

        #region SMB

        protected async Task SMBCopyMoveFolderContentAsync(DirectoryInfo p_diSource, SmbFile p_sfRootDestination, bool p_bMove)
        {
            // The source folder is recreated by name under the destination: local X holding a.txt
            // and sub/b.txt, copied to R, gives R/X/a.txt and R/X/sub/b.txt.
            var l_sfDestination = new SmbFile(p_sfRootDestination, SMBFolderName(p_diSource.Name));
            if (!l_sfDestination.Exists())
                await l_sfDestination.MkDirAsync();

            // Files are copied before subfolders are entered, so files are copied and counted
            // depth first; the first exception stops the rest of the walk.
            foreach (var l_fiCurrent in p_diSource.GetFiles())
            {
                await SMBCopyMoveFileAsync(l_fiCurrent, l_sfDestination, p_bMove);
            }

            foreach (var l_diCurrent in p_diSource.GetDirectories())
            {
                await SMBCopyMoveFolderContentAsync(l_diCurrent, l_sfDestination, p_bMove);
            }
        }

        private async Task SMBCopyMoveFileAsync(FileInfo p_fiSource, SmbFile p_sfOwnerFolder, bool p_bMove)
        {
            // Progress is counted before the copy, so it reflects files started rather than files
            // finished.
            IncSMBSendFilesProgress();

            var l_sfDestination = new SmbFile(p_sfOwnerFolder, p_fiSource.Name);

            using (var l_fsSource = p_fiSource.OpenRead())
            using (var l_osDestination = await l_sfDestination.GetOutputStreamAsync(false))
            {
                await l_fsSource.CopyToAsync(l_osDestination);
            }

            // Moving deletes only the local file, and only after its copy has completed; emptied
            // local folders remain.
            if (p_bMove)
            {
                // Need to run this synchronuously because it freezes on Windows
                await Task.Run(() =>
                {
                    p_fiSource.Delete();
                });
            }
        }

        protected string SMBFolderName(string p_strValue)
        {
            // Makes sure the name ends with a slash so SmbFile treats it as a folder: "Share"
            // becomes "Share/", while "Share/" is kept as is.
            return p_strValue.EndsWith("/") ? p_strValue : p_strValue + "/";
        }

        /// <summary>
        /// Called once per file by SMBCopyMoveFileAsync; the base does not count.
        /// </summary>
        protected virtual void IncSMBSendFilesProgress()
        {
        }

        #endregion SMB

        #region Virtuals

        protected virtual bool IsClosePageCommandEnabled()
        {
            throw new NotImplementedException("Virtual IsClosePageCommandEnabled not implemented");
        }

        /// <summary>
        /// Overrides must await this base version, since it hides the connect, login, disconnect
        /// and error views.
        /// </summary>
        protected virtual async Task ResetMessageReceivedAsync()
        {
            IsConnectVisible = false;
            ConnectStateSvg = SVG_WORKING;

            IsLoginVisible = false;
            LoginStateSvg = SVG_WORKING;

            IsDisconnectVisible = false;
            DisconnectStateSvg = SVG_WORKING;

            IsErrorVisible = false;
            // The session may not be connected (SMB, or already disconnected): its exception is
            // ignored so the page is reset all the same.
            try { await m_sftpConnection.DisconnectAsync(); }
            catch { }

            // Hidden last, after the disconnect attempt has completed or failed.
            IsGlobalProgressVisible = false;
        }

        #endregion Virtuals
    }
}
