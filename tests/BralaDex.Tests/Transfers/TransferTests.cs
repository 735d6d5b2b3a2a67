/*
 * Integration tests that start the app for a customer with Servers.Start, open a page through
 * Servers.Open with a menu index, and drive its view model with AppRun.Do. Each Do call pairs an
 * action with a condition on the main view model or the page, and that condition marks the end of
 * the step. AppRun.Answer sets the reply to the next question, and Asked records the prompts that
 * were shown. ApplicationSettings is static state, so each test sets the addresses and folders it
 * needs before it opens a page. ServerCustomersFile builds the altered customers workbook that a
 * WebFile serves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BralaDex.Models;
using BralaDex.Services;
using BralaDex.Tests.MainPage;
using BralaDex.ViewModels;
using ClosedXML.Excel;
using Xamarin.Forms;
using Xunit;

namespace BralaDex.Tests.Transfers
{
    /// <summary>The transfer jobs, each from a start of the app, through the pages as the main menu opens them, against
    /// the servers .ci/servers starts on 127.0.0.1 (and a customers file that the test serves itself).</summary>
    public class TransferTests
    {
        /// <summary>The application's customers file with the Generic customer renamed, as the server holds it.</summary>
        internal static byte[] ServerCustomersFile()
        {
            // The copy comes from the customers workbook embedded in the app assembly, so a
            // download can be told apart from the fallback by its customer name.
            using (Stream l_sCustomers = typeof(App).Assembly.GetManifestResourceStream("BralaDex.Models.Customers.xlsx"))
            using (XLWorkbook l_wbCustomers = new XLWorkbook(l_sCustomers))
            using (MemoryStream l_msResult = new MemoryStream())
            {
                l_wbCustomers.Worksheet(1).Cell("C2").Value = "Generic (server)";
                // The workbook is saved to memory so its bytes can be compared byte for byte with
                // the downloaded file.
                l_wbCustomers.SaveAs(l_msResult);
                return l_msResult.ToArray();
            }
        }

        /// <summary>
        /// The step ends on either outcome: the clean button shows after a full send, and the error
        /// panel shows after a failed stage, as in the wrong-password case.
        /// </summary>
        private static void StartSending(AppRun p_arRun, SendDataPageViewModel p_sdvmSend)
        {
            p_arRun.Do(m => p_sdvmSend.StartSendData.Execute(null), m => p_sdvmSend.IsStartCleanVisible || p_sdvmSend.IsErrorVisible);
        }

        [Fact]
        public void DownloadingTheCustomerSettingsFromTheConfiguredAddress()
        {
            AppRun l_arRun = Servers.Start("GENERIC");
            byte[] l_arbyFile = ServerCustomersFile();
            // Disposing the WebFile at the end of the using block stops the server, which the
            // second half of the test depends on.
            using (WebFile l_wfServer = new WebFile(l_arbyFile))
            {
                ApplicationSettings.CustomersFileURL = l_wfServer.Url;
                Servers.Open<CustomerSettingsDownloadPageViewModel>(l_arRun, 3);
                // The renamed customer can only come from the served file, so this condition
                // proves the download was used.
                l_arRun.Do(m => { }, m => l_arRun.Modals.Count == 0 && m.CustomerName == "Generic (server)");
            }
            Assert.Equal(l_arbyFile, File.ReadAllBytes(ApplicationSettings.CustomersFilePath));

            // The server is down: the page offers a retry and the application's own file.
            var l_csdvmDownload = Servers.Open<CustomerSettingsDownloadPageViewModel>(l_arRun, 3);
            l_arRun.Do(m => { }, m => l_csdvmDownload.IsDownloadFailed);
            Assert.Equal("Loading the customer settings failed.", l_csdvmDownload.DownloadPhaseDescription);
            // The list holds the commands of the visible ImageButtons on the topmost modal page,
            // read on the UI thread through Ui.Run. Their order is checked: retry first, then the
            // bundled file.
            var l_lstCommands = Ui.Run(() => Task.FromResult(((ContentPage)l_arRun.Modals.Last()).Content.Descendants().OfType<ImageButton>().Where(X => X.IsVisible).Select(X => X.Command).ToList()));
            Assert.Equal(new[] { l_csdvmDownload.DownloadRetryCommand, l_csdvmDownload.GetCustomersFromResourcesCommand }, l_lstCommands);
            // The fallback gives back the unrenamed "Generic" customer from the bundled resource.
            l_arRun.Do(m => l_csdvmDownload.GetCustomersFromResourcesCommand.Execute(null), m => l_arRun.Modals.Count == 0 && m.CustomerName == "Generic");
            Assert.True(ApplicationSettings.CustomersFileExists);
        }

        [Fact]
        public void SendingDataBySftp()
        {
            AppRun l_arRun = Servers.Start("GENERIC");
            string l_strFolder = Servers.NewFolder();
            ApplicationSettings.SFTPServerAddress = Servers.HOST;
            ApplicationSettings.SFTPSubfolderName = l_strFolder;
            string l_strPicture = Servers.AddMeasuredInspection(l_arRun);

            var l_sdvmSend = Servers.Open<SendDataPageViewModel>(l_arRun, 1);
            var l_ldSentProgress = new List<double>();
            l_sdvmSend.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(SendDataPageViewModel.SendDataFilesProgress)) l_ldSentProgress.Add(l_sdvmSend.SendDataFilesProgress); };
            StartSending(l_arRun, l_sdvmSend);

            // Each of the six stages must end in the success state.
            Assert.Equal(Enumerable.Repeat("Succeed", 6), new[] { l_sdvmSend.PrepareDataStateSvg, l_sdvmSend.ConnectStateSvg, l_sdvmSend.LoginStateSvg, l_sdvmSend.SendDataFilesStateSvg, l_sdvmSend.SendPicturesStateSvg, l_sdvmSend.DisconnectStateSvg });
            Assert.Equal(new[] { 1.0, 1.0, 1.0 }, new[] { l_sdvmSend.PrepareDataProgress, l_sdvmSend.SendDataFilesProgress, l_sdvmSend.SendPicturesProgress });
            Assert.Contains(l_ldSentProgress, X => X > 0 && X < 1);
            List<string> l_lstrSent = Servers.Files("Inspections/" + l_strFolder);
            // The uploads sit under one folder whose name is eight digits, an underscore and six
            // digits.
            string l_strStamp = l_lstrSent[0].Split('/')[0];
            Assert.Matches(@"^\d{8}_\d{6}$", l_strStamp);
            Assert.Equal(new[] { "BralaDex.db3", "Charts/*.png", "Charts/*.png", "Data.xlsx", "Mosaics/*.jpg", "Pictures/" + Path.GetFileName(l_strPicture) },
                         l_lstrSent.Select(X => Regex.Replace(X.Substring(l_strStamp.Length + 1), @"^(Charts|Mosaics)/[^/]+(\.\w+)$", "$1/*$2")));
            // The data files were moved, the pictures copied.
            Assert.Empty(Directory.GetFiles(App.Locator.DataProvider.ToSendFolderPath, "*", SearchOption.AllDirectories));
            // The picture is still on the device after sending.
            Assert.True(File.Exists(l_strPicture));

            // A wrong password: the page opens anew, and the login fails.
            ApplicationSettings.SFTPPassword = "wrong";
            Servers.Close(l_arRun, l_sdvmSend);
            // Reopening returns the same view model instance, now reset: connect is back to
            // "Working" and the connect and clean buttons are hidden.
            Assert.Same(l_sdvmSend, Servers.Open<SendDataPageViewModel>(l_arRun, 1));
            Assert.Equal(new object[] { "Working", false, false }, new object[] { l_sdvmSend.ConnectStateSvg, l_sdvmSend.IsConnectVisible, l_sdvmSend.IsStartCleanVisible });
            StartSending(l_arRun, l_sdvmSend);
            // Connect succeeds and only the login stage fails, so the file-sending stage is never
            // shown.
            Assert.Equal(new object[] { "Succeed", "Failed", "Login failed", false }, new object[] { l_sdvmSend.ConnectStateSvg, l_sdvmSend.LoginStateSvg, l_sdvmSend.ErrorTitle, l_sdvmSend.IsSendDataFilesVisible });
            Servers.Close(l_arRun, l_sdvmSend);
        }

        [Fact]
        public void SendingDataBySmb()
        {
            AppRun l_arRun = Servers.Start("SOUTHWOOD");
            string l_strFolder = Servers.NewFolder();
            // The SMB address combines the host and the share name.
            ApplicationSettings.SMBServerAddress = Servers.HOST + "/" + Servers.SMB_SHARE;
            ApplicationSettings.SMBUserName = Servers.USER;
            ApplicationSettings.SMBPassword = Servers.PASSWORD;
            ApplicationSettings.SMBSubFolderName = l_strFolder;
            string l_strPicture = Servers.AddMeasuredInspection(l_arRun);

            var l_sdvmSend = Servers.Open<SendDataPageViewModel>(l_arRun, 1);
            StartSending(l_arRun, l_sdvmSend);

            Assert.Equal(Enumerable.Repeat("Succeed", 6), new[] { l_sdvmSend.PrepareDataStateSvg, l_sdvmSend.ConnectStateSvg, l_sdvmSend.LoginStateSvg, l_sdvmSend.SendDataFilesStateSvg, l_sdvmSend.SendPicturesStateSvg, l_sdvmSend.DisconnectStateSvg });
            List<string> l_lstrSent = Servers.Files(Servers.SMB_FOLDER + "/" + l_strFolder);
            string l_strStamp = l_lstrSent[0].Split('/')[0];
            Assert.Matches(@"^\d{8}_\d{6}$", l_strStamp);
            // The count matches the SFTP case: database, two charts, workbook, mosaic and picture.
            Assert.Equal(6, l_lstrSent.Count);
            Assert.Contains(l_strStamp + "/Data.xlsx", l_lstrSent);
            // The file is read back over SFTP from the folder behind the SMB share and compared
            // with the picture on the device.
            byte[] l_arbySent = Servers.Sftp(c => c.ReadAllBytes($"{Servers.SMB_FOLDER}/{l_strFolder}/{l_strStamp}/Pictures/{Path.GetFileName(l_strPicture)}"));
            Assert.Equal(File.ReadAllBytes(l_strPicture), l_arbySent);
            Servers.Close(l_arRun, l_sdvmSend);
        }

        [Fact]
        public void CleaningTheDataAfterSending()
        {
            AppRun l_arRun = Servers.Start("GENERIC");
            ApplicationSettings.SFTPServerAddress = Servers.HOST;
            ApplicationSettings.SFTPSubfolderName = Servers.NewFolder();
            string l_strPicture = Servers.AddMeasuredInspection(l_arRun);
            var l_sdvmSend = Servers.Open<SendDataPageViewModel>(l_arRun, 1);
            StartSending(l_arRun, l_sdvmSend);

            l_arRun.Answer("Cancel");
            // The condition is true at once, so the step only runs the command. The picture still
            // existing shows that "Cancel" stopped the deletion.
            l_arRun.Do(m => l_sdvmSend.StartCleanData.Execute(null), m => true);
            Assert.True(File.Exists(l_strPicture));
            l_arRun.Answer("OK");
            l_arRun.Do(m => l_sdvmSend.StartCleanData.Execute(null), m => l_sdvmSend.CleanStateSvg == "Succeed");
            Assert.Equal("All inspections and pictures on this device will be deleted. Continue?", l_arRun.Asked.Last().Message);
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(l_strPicture)));
            // After cleaning, no zone is selected and the zone list is empty.
            Assert.Null(l_arRun.Get(m => m.SelectedZone));
            Assert.Empty(Zone.Items);

            // The app goes on with a fresh database.
            Servers.Close(l_arRun, l_sdvmSend);
            l_arRun.Answer("New");
            l_arRun.Do(m => m.AddZoneCommand.Execute(null), m => m.SelectedZone?.Name == "New");
            Assert.Equal(new[] { "New" }, Ui.Run(async () => (await App.Locator.DataProvider.GetZonesAsync()).Select(X => X.Name).ToList()));
        }

        [Fact]
        public void BackingUpAndRestoringTheDatabase()
        {
            AppRun l_arRun = Servers.Start("GENERIC");
            string l_strBackup = "Inspections/" + Servers.NewFolder() + "/Backup/";
            ApplicationSettings.BackupServerAddress = Servers.HOST;
            ApplicationSettings.SFTPSubfolderName = l_strBackup.Split('/')[1];
            // "Before" becomes the name of the zone added next, so it is part of the backup.
            l_arRun.Answer("Before");
            l_arRun.Do(m => m.AddZoneCommand.Execute(null), m => m.SelectedZone != null);

            var l_brvmBackup = Servers.Open<BackupRestorePageViewModel>(l_arRun, 2);
            // Like StartSending, the step ends once disconnect leaves "Working" or an error shows.
            l_arRun.Do(m => l_brvmBackup.StartBackup.Execute(null), m => l_brvmBackup.DisconnectStateSvg != "Working" || l_brvmBackup.IsErrorVisible);
            Assert.Equal(new object[] { "Succeed", 1.0, false }, new object[] { l_brvmBackup.SendDatabaseStateSvg, l_brvmBackup.SendDatabaseProgress, l_brvmBackup.IsErrorVisible });
            string l_strSent = Assert.Single(Servers.Files(l_strBackup));
            Assert.Matches(@"^\d{8}_\d{6}\.db3$", l_strSent);
            Assert.Equal(File.ReadAllBytes(App.Locator.DataProvider.DatabaseFilePath), Servers.Sftp(c => c.ReadAllBytes(l_strBackup + l_strSent)));

            // The copy to restore is put on the server; meanwhile another zone is added.
            Servers.Sftp(c => { c.WriteAllBytes(l_strBackup + "DataToRestore.db3", c.ReadAllBytes(l_strBackup + l_strSent)); return 0; });
            Servers.Close(l_arRun, l_brvmBackup);
            // "Later" is added after the backup, so a successful restore must remove it.
            l_arRun.Answer("Later");
            l_arRun.Do(m => m.AddZoneCommand.Execute(null), m => m.SelectedZone?.Name == "Later");

            // The returned view model is not kept; the lines below use l_brvmBackup from the first
            // open.
            Servers.Open<BackupRestorePageViewModel>(l_arRun, 2);
            l_arRun.Answer("OK");
            // "OK" answers the confirmation titled "Restore the database".
            l_arRun.Do(m => l_brvmBackup.StartRestore.Execute(null), m => l_brvmBackup.DisconnectStateSvg != "Working" || l_brvmBackup.IsErrorVisible);
            Assert.Equal("Restore the database", l_arRun.Asked.Last().Title);
            Assert.Equal(new object[] { "Succeed", false }, new object[] { l_brvmBackup.ReceiveDatabaseStateSvg, l_brvmBackup.IsErrorVisible });
            // The step waits until "Before" is the only zone left.
            l_arRun.Do(m => { }, m => Zone.Items.Select(X => X.Name).SequenceEqual(new[] { "Before" }));
            // The replaced database is kept on the device.
            string l_strKept = Assert.Single(Directory.GetFiles(Path.Combine(l_arRun.DataFolder, "Backup"), "*.db3", SearchOption.AllDirectories));
            // The kept file is opened with sqlite-net. It holds both zones, so it is the database
            // as it was just before the restore.
            using (SQLite.SQLiteConnection l_cKept = new SQLite.SQLiteConnection(l_strKept))
            {
                Assert.Equal(new[] { "Before", "Later" }, l_cKept.QueryScalars<string>("SELECT Name FROM Zones ORDER BY Name"));
            }
            Servers.Close(l_arRun, l_brvmBackup);
        }
    }
}
