using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using BralaDex.Models;
using BralaDex.Services;
using BralaDex.Tests.MainPage;
using BralaDex.Tests.ModelsAndServices;
using BralaDex.ViewModels;
using BralaDex.Views;
using Renci.SshNet;
using Renci.SshNet.Sftp;
using Xamarin.Forms;

namespace BralaDex.Tests.Transfers
{
    /// <summary>
    /// The servers that .ci/servers starts on this machine (OpenSSH's SFTP server, and a Samba share kept in the
    /// test user's home, so what arrives there is read over SFTP too), and the app's transfer pages as the main
    /// menu opens them.
    /// </summary>
    internal static class Servers
    {
        public const string HOST = "127.0.0.1";
        public const string USER = "inspections";
        public const string PASSWORD = "inspections-pw";
        /// <summary>The Samba share and its folder in the test user's home.</summary>
        public const string SMB_SHARE = "inspections";
        public const string SMB_FOLDER = "smb";

        /// <summary>A first start (see <see cref="AppRun.FirstStart(string[])"/>); a page that a failed test left open
        /// is closed first.</summary>
        public static AppRun Start(string p_strCustomerCode)
        {
            Ui.Run(async () =>
            {
                while (Application.Current?.MainPage?.Navigation.ModalStack.LastOrDefault() != null)
                {
                    await Application.Current.MainPage.Navigation.PopModalAsync();
                }
            });
            return AppRun.FirstStart(p_strCustomerCode);
        }

        /// <summary>A folder of its own on the servers, for the settings' subfolder.</summary>
        public static string NewFolder() => "t" + Guid.NewGuid().ToString("N").Substring(0, 12);

        /// <summary>The files below a folder of the test user's home on the server, as paths inside it.</summary>
        public static List<string> Files(string p_strFolder)
        {
            return Sftp(l_scClient =>
            {
                List<string> l_lstrFiles = new List<string>();
                Walk(l_scClient, p_strFolder + "/", string.Empty, l_lstrFiles);
                l_lstrFiles.Sort(StringComparer.Ordinal);
                return l_lstrFiles;
            });
        }

        public static T Sftp<T>(Func<SftpClient, T> p_fWork)
        {
            using (SftpClient l_scClient = new SftpClient(HOST, 22, USER, PASSWORD))
            {
                l_scClient.Connect();
                return p_fWork(l_scClient);
            }
        }

        private static void Walk(SftpClient p_scClient, string p_strRoot, string p_strPath, List<string> p_lstrFiles)
        {
            foreach (ISftpFile l_sfFile in p_scClient.ListDirectory(p_strRoot + p_strPath).Where(X => X.Name != "." && X.Name != ".."))
            {
                if (l_sfFile.IsDirectory)
                {
                    Walk(p_scClient, p_strRoot, p_strPath + l_sfFile.Name + "/", p_lstrFiles);
                }
                else
                {
                    p_lstrFiles.Add(p_strPath + l_sfFile.Name);
                }
            }
        }

        /// <summary>Opens the main menu's item (1 send data, 2 backup and restore, 3 customer settings) and gives
        /// its page's view model.</summary>
        public static T Open<T>(AppRun p_arRun, int p_nItem)
        {
            p_arRun.Do(m => m.DisplayMainMenuCommand.Execute(null), m => m.IsMainMenuVisible);
            p_arRun.Do(m => m.MainMenuItems[p_nItem].Command.Execute(null), m => p_arRun.Modals.Count == 1);
            return (T)p_arRun.Top.BindingContext;
        }

        /// <summary>Closes the page with its close button. A page left open would stay the child of this start's
        /// app, which the next start could not show it in.</summary>
        public static void Close(AppRun p_arRun, SendDataPageViewModelBase p_sdvmPage)
        {
            p_arRun.Do(m => p_sdvmPage.ClosePage.Execute(null), m => p_arRun.Modals.Count == 0);
        }

        /// <summary>Adds a zone, a line and an inspection on the main page; the inspection gets two Polux measurements
        /// and a picture, as the camera leaves it in the pictures folder. Gives the picture's path.</summary>
        public static string AddMeasuredInspection(AppRun p_arRun)
        {
            p_arRun.Answer("Z");
            p_arRun.Do(m => m.AddZoneCommand.Execute(null), m => m.SelectedZone != null);
            p_arRun.Answer("L");
            p_arRun.Do(m => m.AddLineCommand.Execute(null), m => m.SelectedLine?.Inspections != null);
            var l_eipvmEdit = (EditInspectionPageViewModel)App.Locator.EditInspectionPageViewModel;
            p_arRun.Do(m => m.AddInspectionCommand.Execute(null), m => p_arRun.Modals.LastOrDefault() is EditInspectionPage && l_eipvmEdit.Inspection == m.SelectedInspection);

            string l_strPicture = Ui.Run(async () =>
            {
                Inspection l_iPole = l_eipvmEdit.Inspection;
                l_iPole.MeasurementString1 = AppData.Measurement(0);
                l_iPole.MeasurementString2 = AppData.Measurement(1);
                await l_iPole.SaveAsync();
                string l_strPath = Path.Combine(await App.Locator.PicturesManager.GetPicturesFolderPathAsync(), $"{l_iPole.ID:000000}[00].jpg");
                using (var l_sbPicture = new SkiaSharp.SKBitmap(40, 30))
                using (var l_sdData = l_sbPicture.Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, 80))
                {
                    File.WriteAllBytes(l_strPath, l_sdData.ToArray());
                }
                return l_strPath;
            });
            p_arRun.Do(m => l_eipvmEdit.ClosePage.Execute(null), m => p_arRun.Modals.Count == 0);
            return l_strPicture;
        }
    }

    /// <summary>A file served over HTTP on 127.0.0.1 at any path, with the given status, until disposed (then the server
    /// is down).</summary>
    internal sealed class WebFile : IDisposable
    {
        private readonly HttpListener m_hlListener = new HttpListener();

        public string Url { get; }

        public WebFile(byte[] p_arbyContent, int p_nStatus = 200)
        {
            TcpListener l_tlFree = new TcpListener(IPAddress.Loopback, 0);
            l_tlFree.Start();
            int l_nPort = ((IPEndPoint)l_tlFree.LocalEndpoint).Port;
            l_tlFree.Stop();

            Url = $"http://127.0.0.1:{l_nPort}/Customers.xlsx";
            m_hlListener.Prefixes.Add($"http://127.0.0.1:{l_nPort}/");
            m_hlListener.Start();
            Task.Run(async () =>
            {
                while (m_hlListener.IsListening)
                {
                    HttpListenerContext l_hlcRequest;
                    try
                    {
                        l_hlcRequest = await m_hlListener.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    l_hlcRequest.Response.StatusCode = p_nStatus;
                    await l_hlcRequest.Response.OutputStream.WriteAsync(p_arbyContent);
                    l_hlcRequest.Response.Close();
                }
            });
        }

        public void Dispose()
        {
            m_hlListener.Close();
        }
    }
}
