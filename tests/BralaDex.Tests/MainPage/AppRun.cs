using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using BralaDex.Services;
using BralaDex.ViewModels;
using WELRINEX.SoftwareLock;
using Xamarin.Forms;
using Xunit;

namespace BralaDex.Tests.MainPage
{
    /// <summary>
    /// Starts the app as Android does (MainActivity on the Android stand-in) in a data folder of its own, the
    /// customers file already downloaded there, and answers its dialogs in order from a script.
    /// </summary>
    internal sealed class AppRun
    {
        private readonly Queue<string> m_qAnswers = new Queue<string>();

        /// <summary>The dialogs shown, in order.</summary>
        public List<DialogRequest> Asked { get; } = new List<DialogRequest>();
        public string DataFolder { get; }
        public bool ActivationPageShown { get; private set; }
        public MainPageViewModel Main => (MainPageViewModel)App.Locator.MainPageViewModel;
        public IReadOnlyList<Page> Modals => Application.Current.MainPage.Navigation.ModalStack;

        private AppRun(string p_strDataFolder)
        {
            DataFolder = p_strDataFolder;
        }

        /// <summary>First start in a new data folder: answers the customer code prompt(s) with the given answers, and
        /// waits until the data are loaded and the licence check has opened the activation page (no key here), then
        /// leaves that page.</summary>
        public static AppRun FirstStart(params string[] p_astrAnswers) => FirstStart(true, p_astrAnswers);

        /// <summary>As above; when the start is not to load, waits until every answer is taken.</summary>
        public static AppRun FirstStart(bool p_bLoads, params string[] p_astrAnswers)
        {
            string l_strFolder = Path.Combine(Path.GetTempPath(), "braladex-mainpage-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(l_strFolder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", l_strFolder);
            using (Stream l_sCustomers = typeof(App).Assembly.GetManifestResourceStream("BralaDex.Models.Customers.xlsx"))
            using (FileStream l_fsFile = File.Create(ApplicationSettings.CustomersFilePath))
            {
                l_sCustomers.CopyTo(l_fsFile);
            }
            // No customers file server here: the download (the menu's reload) is refused on this machine.
            ApplicationSettings.CustomersFileURL = "http://127.0.0.1:9/Customers.xlsx";
            // A fresh install: the app's store forgets any database of an earlier start in this process.
            Ui.Run(() => new GlobalLocator().DataProvider.DeleteDatabaseAsync());
            var l_arRun = new AppRun(l_strFolder);
            l_arRun.Start(p_bLoads, p_astrAnswers);
            return l_arRun;
        }

        /// <summary>A new start in the same data folder.</summary>
        public AppRun Restart()
        {
            var l_arRun = new AppRun(DataFolder);
            l_arRun.Start(true);
            return l_arRun;
        }

        private void Start(bool p_bLoads, params string[] p_astrAnswers)
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataFolder);
            Answer(p_astrAnswers);
            UserDialogs.Answer = Ask;
            Ui.Init();
            new BralaDex.Droid.MainActivity().PerformCreate(null);
            // The start runs once the page is on show. Without a key the licence check opens the activation page,
            // which the user leaves with its Cancel button to reach the main page.
            Ui.Run(async () =>
            {
                await Ui.Until(() => p_bLoads ? Main.IsLoaded && Modals.LastOrDefault() is EditActivationCodePage : m_qAnswers.Count == 0);
                if (p_bLoads)
                {
                    ActivationPageShown = true;
                    ((ContentPage)Modals.Last()).Content.Descendants().OfType<Button>().Single(X => X.Text == "Cancel").SendClicked();
                    await Ui.Until(() => Modals.Count == 0);
                }
            });
        }

        /// <summary>Queues the answers of the next dialogs (a button or a typed text; null cancels).</summary>
        public void Answer(params string[] p_astrAnswers)
        {
            foreach (string l_strAnswer in p_astrAnswers)
            {
                m_qAnswers.Enqueue(l_strAnswer);
            }
        }

        private string Ask(DialogRequest p_drRequest)
        {
            Asked.Add(p_drRequest);
            return m_qAnswers.Count > 0 ? m_qAnswers.Dequeue() : null;
        }

        /// <summary>Runs a touch on the main thread, then waits there until the app has done what it does.</summary>
        public void Do(Action<MainPageViewModel> p_aTouch, Func<MainPageViewModel, bool> p_fDone)
        {
            Ui.Run(async () =>
            {
                p_aTouch(Main);
                await Ui.Until(() => p_fDone(Main));
            });
        }

        public T Get<T>(Func<MainPageViewModel, T> p_fRead) => Ui.Run(() => Task.FromResult(p_fRead(Main)));

        /// <summary>The page on top of the modal stack.</summary>
        public Page Top => Ui.Run(() => Task.FromResult(Modals.LastOrDefault()));

        /// <summary>Waits on the test's thread for what the app does in the background (e.g. its saves).</summary>
        public static void Eventually(Func<bool> p_fCondition)
        {
            DateTime l_dtEnd = DateTime.Now.AddSeconds(20);
            while (!p_fCondition())
            {
                Assert.True(DateTime.Now < l_dtEnd, "The condition was not met in time.");
                System.Threading.Thread.Sleep(20);
            }
        }
    }
}
