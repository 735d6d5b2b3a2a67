using System;
using System.IO;
using System.Linq;
using BralaDex.Services;
using BralaDex.Views;
using WELRINEX.Polux.Forms;
using Xamarin.Forms;

namespace BralaDex.Tests.InspectionTabs
{
    /// <summary>
    /// The paired Polux device stand-in: its code, and the measurements it holds, written to its file as a user's device
    /// would hold them (device readings from the library's own sample records).
    /// </summary>
    internal static class PoluxRun
    {
        public const string DEVICE_CODE = "Q4W7E2";

        /// <summary>Sample device records (the content of GetMeasurement replies).</summary>
        public static string[] SampleRecords(params int[] p_anIndexes)
        {
            using (var l_srRecords = new StreamReader(typeof(pgeMeasurementDetail).Assembly.GetManifestResourceStream("WELRINEX.Polux.Measurement.Simulation.txt")))
            {
                string[] l_astrAll = l_srRecords.ReadToEnd().Split('\n').Select(X => X.Trim()).Where(X => X.Length > 0).ToArray();
                return p_anIndexes.Select(X => l_astrAll[X]).ToArray();
            }
        }

        /// <summary>The device holds these records and has its code.</summary>
        public static void Device(params string[] p_astrRecords)
        {
            string l_strFile = Path.Combine(Path.GetTempPath(), "braladex-polux-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllLines(l_strFile, p_astrRecords);
            Environment.SetEnvironmentVariable("BRALADEX_POLUX_MEASUREMENTS", l_strFile);
            Environment.SetEnvironmentVariable("BRALADEX_POLUX_CODE", DEVICE_CODE);
        }

        /// <summary>The Polux code of the app's settings.</summary>
        public static void Code(string p_strCode) => Ui.Run(() => ApplicationSettings.PoluxCode = p_strCode);

        /// <summary>Chooses the paired device on the Polux tab.</summary>
        public static InspectionPoluxMeasurementPage ChooseDevice(EditRun p_erRun)
        {
            InspectionPoluxMeasurementPage l_pgePolux = p_erRun.Tab<InspectionPoluxMeasurementPage>();
            Picker l_pkrDevices = p_erRun.Get(() => EditRun.Views<Picker>(l_pgePolux).Single());
            p_erRun.Do(() => { }, () => l_pkrDevices.Items.Count > 0);
            p_erRun.Do(() => l_pkrDevices.SelectedIndex = 0, () => true);
            return l_pgePolux;
        }

        /// <summary>Chooses the paired device on the Polux tab and taps its measure button.</summary>
        public static InspectionPoluxMeasurementPage StartMeasuring(EditRun p_erRun)
        {
            InspectionPoluxMeasurementPage l_pgePolux = ChooseDevice(p_erRun);
            p_erRun.Do(() => EditRun.Command(l_pgePolux, "MeasureCommand").Execute(null), () => p_erRun.App.Modals.Last() is pgePoluxCommunication);
            return l_pgePolux;
        }

        /// <summary>Measures on the Polux tab, and waits until the reading is over.</summary>
        public static void Measure(EditRun p_erRun)
        {
            InspectionPoluxMeasurementPage l_pgePolux = StartMeasuring(p_erRun);
            p_erRun.Do(() => { }, () => !EditRun.Bound<bool>(l_pgePolux, "IsPoluxMeasurementRunning"));
        }
    }
}
