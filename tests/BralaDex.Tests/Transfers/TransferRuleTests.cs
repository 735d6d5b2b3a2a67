/*
 * Each test starts the app with Servers.Start and points ApplicationSettings at a local WebFile or
 * the test servers. It then opens a main-menu page or restarts, and waits through AppRun.Do until
 * the view model shows the expected state. Assertions cover what the page reports and what stays
 * on disk, such as the customers file or a local database copy. Pages opened from the menu are
 * closed at the end, so the next start does not inherit an open modal.
 */
using System.IO;
using System.Linq;
using BralaDex.Models;
using BralaDex.Services;
using BralaDex.Tests.MainPage;
using BralaDex.ViewModels;
using Xunit;

namespace BralaDex.Tests.Transfers
{
    /// <summary>The rules the transfers rest on: where the customers file comes from at a start, what a refused download
    /// leaves, which step a failed send stops at, and how a failed restore is told.</summary>
    public class TransferRuleTests
    {
        [Fact]
        public void AStartWithoutTheCustomersFileDownloadsItFirst()
        {
            AppRun l_arRun = Servers.Start("GENERIC");
            // The file is deleted after the first start, so only the restart has to fetch it, from
            // the URL set below.
            File.Delete(ApplicationSettings.CustomersFilePath);
            using (WebFile l_wfServer = new WebFile(TransferTests.ServerCustomersFile()))
            {
                ApplicationSettings.CustomersFileURL = l_wfServer.Url;
                AppRun l_arNext = l_arRun.Restart();

                // The restart asks nothing, and the customer name comes from the served file, not
                // the resources.
                Assert.Empty(l_arNext.Asked);
                Assert.Equal("Generic (server)", l_arNext.Get(m => m.CustomerName));
            }
        }

        [Fact]
        public void ADownloadAnsweredWithAnErrorStatusFailsAndSavesNothing()
        {
            AppRun l_arRun = Servers.Start("GENERIC");
            // The server answers every request with 404 and a short body.
            using (WebFile l_wfServer = new WebFile(System.Text.Encoding.UTF8.GetBytes("Not found"), 404))
            {
                ApplicationSettings.CustomersFileURL = l_wfServer.Url;
                var l_csdvmDownload = Servers.Open<CustomerSettingsDownloadPageViewModel>(l_arRun, 3);
                // The action is empty; Do only waits until the page shows the download as failed.
                l_arRun.Do(m => { }, m => l_csdvmDownload.IsDownloadFailed);

                Assert.Contains("404", l_csdvmDownload.DownloadFailedMessage);
                Assert.False(ApplicationSettings.CustomersFileExists);
                // Taking the customers from the resources closes the page, leaving no modal.
                l_arRun.Do(m => l_csdvmDownload.GetCustomersFromResourcesCommand.Execute(null), m => l_arRun.Modals.Count == 0);
            }
        }

        /// <summary>Each step runs only after the ones before it succeeded; the failed one shows its icon and message,
        /// and cleaning is not offered. Without an SMB subfolder the login checks nothing: the upload fails.</summary>
        [Theory]
        [InlineData("GENERIC", "1", null, "ConnectStateSvg", "Connection to the server failed")]
        [InlineData("SOUTHWOOD", "22", "sub", "LoginStateSvg", "Login failed")]
        [InlineData("SOUTHWOOD", "22", null, "SendDataFilesStateSvg", "Uploading the data files failed")]
        public void AFailedSendStopsAtItsStep(string p_strCustomerCode, string p_strSftpPort, string p_strSmbSubfolder, string p_strFailedStep, string p_strError)
        {
            // Port 1 makes the connection fail; on port 22 the wrong SMB password fails the login
            // only when a subfolder is set, and otherwise the upload fails.
            AppRun l_arRun = Servers.Start(p_strCustomerCode);
            ApplicationSettings.SFTPServerAddress = Servers.HOST;
            ApplicationSettings.SFTPServerPort = p_strSftpPort;
            ApplicationSettings.SMBServerAddress = Servers.HOST + "/" + Servers.SMB_SHARE;
            ApplicationSettings.SMBUserName = Servers.USER;
            ApplicationSettings.SMBPassword = "wrong";
            ApplicationSettings.SMBSubFolderName = p_strSmbSubfolder;

            var l_sdvmSend = Servers.Open<SendDataPageViewModel>(l_arRun, 1);
            l_arRun.Do(m => l_sdvmSend.StartSendData.Execute(null), m => l_sdvmSend.IsErrorVisible);

            // The step is read by property name through reflection, so each name in the data must
            // be a property of SendDataPageViewModel.
            Assert.Equal("Failed", l_sdvmSend.GetType().GetProperty(p_strFailedStep).GetValue(l_sdvmSend));
            Assert.Equal(p_strError, l_sdvmSend.ErrorTitle);
            Assert.False(l_sdvmSend.IsStartCleanVisible);
            Assert.False(l_sdvmSend.IsSendPicturesVisible);
            Servers.Close(l_arRun, l_sdvmSend);
        }

        [Fact]
        public void ARestoreWithoutACopyOnTheServerIsToldAsAFailedDownload()
        {
            AppRun l_arRun = Servers.Start("GENERIC");
            ApplicationSettings.BackupServerAddress = Servers.HOST;
            // A fresh subfolder, so the server holds no copy to restore.
            ApplicationSettings.SFTPSubfolderName = Servers.NewFolder();

            l_arRun.Answer("Kept");
            l_arRun.Do(m => m.AddZoneCommand.Execute(null), m => m.SelectedZone != null);

            var l_brvmRestore = Servers.Open<BackupRestorePageViewModel>(l_arRun, 2);
            // OK is answered to the question the restore asks.
            l_arRun.Answer("OK");
            l_arRun.Do(m => l_brvmRestore.StartRestore.Execute(null), m => l_brvmRestore.IsErrorVisible);

            Assert.Equal(new[] { "Failed", "Downloading the database failed" }, new[] { l_brvmRestore.ReceiveDatabaseStateSvg, l_brvmRestore.ErrorTitle });
            // The restore leaves exactly one local .db3 copy below the data folder's Backup.
            Assert.Single(Directory.GetFiles(Path.Combine(l_arRun.DataFolder, "Backup"), "*.db3", SearchOption.AllDirectories));
            // The database is put back from that local copy.
            l_arRun.Do(m => { }, m => Zone.Items.Select(X => X.Name).SequenceEqual(new[] { "Kept" }));
            Servers.Close(l_arRun, l_brvmRestore);
        }
    }
}
