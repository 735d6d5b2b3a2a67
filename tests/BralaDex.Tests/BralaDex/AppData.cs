using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using BralaDex.Models;
using BralaDex.Services;
using WELRINEX.Polux.Measurement;

namespace BralaDex.Tests.ModelsAndServices
{
    /// <summary>
    /// The app's models and services in a data folder of their own: the app (and so its locator) is made once, the
    /// customers file is in place as the download leaves it, the database starts empty and a customer is selected.
    /// </summary>
    internal static class AppData
    {
        public static string Folder => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        public static void Start(string p_strCustomerID = "Generic")
        {
            string l_strFolder = Path.Combine(Path.GetTempPath(), "braladex-core-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(l_strFolder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", l_strFolder);
            Ui.Run(async () =>
            {
                if (App.Locator == null)
                {
                    new App();
                }
                // The locator's provider lives as long as the process: as after a clean, it makes its tables anew.
                await App.Locator.DataProvider.DeleteDatabaseAsync();
                Zone.ClearItems();
                using (Stream l_sCustomers = typeof(App).Assembly.GetManifestResourceStream("BralaDex.Models.Customers.xlsx"))
                using (FileStream l_fsFile = File.Create(ApplicationSettings.CustomersFilePath))
                {
                    await l_sCustomers.CopyToAsync(l_fsFile);
                }
                await Customer.LoadCustomersAsync(true);
                Customer.SetCurrent(p_strCustomerID);
            });
        }

        /// <summary>
        /// A device measurement as the measurement tab stores it, from the Polux library's own sample curves; given
        /// forces replace the sample's 50 force values (the last one repeated).
        /// </summary>
        public static string Measurement(int p_nSample, int[] p_arnForces = null)
        {
            using (Stream l_sSamples = typeof(PoluxMeasurement).Assembly.GetManifestResourceStream("WELRINEX.Polux.Measurement.Simulation.txt"))
            using (StreamReader l_srSamples = new StreamReader(l_sSamples))
            {
                string l_strLine = l_srSamples.ReadToEnd().Split('\n').Select(X => X.Trim()).Where(X => X.Length > 0).ElementAt(p_nSample);
                if (p_arnForces != null)
                {
                    // Raw record: the force values are 50 fields of 3 digits after the header, screw power and moisture.
                    string l_strForces = string.Concat(Enumerable.Range(0, 50).Select(X => p_arnForces[Math.Min(X, p_arnForces.Length - 1)].ToString("000")));
                    l_strLine = l_strLine.Substring(0, 515) + l_strForces + l_strLine.Substring(665);
                }
                return new PoluxMeasurement(l_strLine, null, null).XMLString;
            }
        }

        /// <summary>Waits for the saves that the models start in the background, then writes what is still pending.</summary>
        public static async Task SavedAsync(params ObservableDataObject[] p_arodoItems)
        {
            foreach (ObservableDataObject l_odoItem in p_arodoItems)
            {
                await l_odoItem.SaveAsync();
            }
        }
    }
}
