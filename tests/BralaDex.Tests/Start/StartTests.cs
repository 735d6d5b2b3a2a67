using System;
using System.IO;
using System.Text.RegularExpressions;
using AndroidHost;
using BralaDex.Services;
using BralaDex.ViewModels;
using Xunit;

namespace BralaDex.Tests.Start
{
    /// <summary>The start: the host launches the app's MainActivity and a user's typed lines drive what it shows.</summary>
    public class StartTests
    {
        /// <summary>The number that the screen gives the element shown so.</summary>
        private static string NumberOf(string p_strScreen, string p_strElement)
        {
            return Regex.Match(p_strScreen, @"^\s*(\d+) " + Regex.Escape(p_strElement) + @"\r?$", RegexOptions.Multiline).Groups[1].Value;
        }

        [Fact]
        public void AppStartsOnTheMainPageAndItsMenuButtonShowsTheMenu()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("braladex-start-").FullName);
            // The customers file as the first start downloads it.
            using (Stream l_sCustomers = typeof(App).Assembly.GetManifestResourceStream("BralaDex.Models.Customers.xlsx"))
            using (FileStream l_fsFile = File.Create(ApplicationSettings.CustomersFilePath))
            {
                l_sCustomers.CopyTo(l_fsFile);
            }
            // A start before this one in the test process left its database provider set up for its own folder.
            Ui.Run(() => new GlobalLocator().DataProvider.DeleteDatabaseAsync());

            using (Screen l_scrScreen = Screen.Start())
            {
                Assert.StartsWith("-- prompt: Customer code --", l_scrScreen.Render());
                l_scrScreen.Execute("NORTHGRID");
                // No key here: the licence check opens the activation page, which its Cancel button leaves.
                string l_strActivation = l_scrScreen.Render();
                Assert.StartsWith("== Activation ==", l_strActivation);
                l_scrScreen.Execute("tap " + NumberOf(l_strActivation, "button Cancel"));

                string l_strMain = l_scrScreen.Render();
                Assert.StartsWith("== Main page ==", l_strMain);
                Assert.Contains("label North Grid Maintenance", l_strMain);
                Assert.Matches(@"label Zone\r?\n\s*\d+ picker """"\r?\n", l_strMain);
                Assert.Matches(@"label Line\r?\n\s*\d+ picker """" \(disabled\)\r?\n", l_strMain);
                Assert.Matches(@"image button Add \(disabled\)\r?\n.*image button Edit \(disabled\)\r?\n.*image button Delete \(disabled\)", l_strMain);

                l_scrScreen.Execute("tap " + NumberOf(l_strMain, "image button MainMenu"));
                string l_strMenu = l_scrScreen.Render();
                Assert.Equal(6, Regex.Matches(l_strMenu, @"^\s*\d+ row ", RegexOptions.Multiline).Count);
                Assert.Contains("row Settings | Settings", l_strMenu);
                Assert.DoesNotContain("picker", l_strMenu);
            }
        }
    }
}
