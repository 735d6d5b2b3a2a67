/*
 * Runs Polux measurements on an inspection's Polux tab and checks what ends up in the inspection.
 * The first two tests use PoluxRun to place the device's records and code in environment variables
 * before EditRun.Start opens the edit page, then set the app's Polux code. The third sets no
 * device records and measures with the code "-TEST-" alone. Measuring taps the tab's measure
 * command and waits until the tab's running flag falls. Dispose ends the edit run after each test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BralaDex.Services;
using BralaDex.Tests.MainPage;
using BralaDex.Views;
using WELRINEX.Polux;
using WELRINEX.Polux.Forms;
using Xamarin.Forms;
using Xunit;

namespace BralaDex.Tests.InspectionTabs
{
    /// <summary>The Polux tab reads the pole's measurements from the paired device (the device stand-in over the Bluetooth stand-in).</summary>
    public class PoluxMeasurementTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test and disposes it afterwards, so the edit run
        /// each test starts is ended before the next test begins.
        /// </summary>
        public void Dispose() => EditRun.End();

        [Fact]
        public void MeasuringAPoleGivesTheDevicesMeasurementsAndTheirResults()
        {
            // These are the sample records at indexes 3 and 7. The device hands them back in this
            // order, so the first 8 characters of each are expected as Measurement1ID and
            // Measurement2ID below.
            string[] l_astrRecords = PoluxRun.SampleRecords(3, 7);
            PoluxRun.Device(l_astrRecords);
            EditRun l_erRun = EditRun.Start("GENERIC");
            PoluxRun.Code(PoluxRun.DEVICE_CODE);
            InspectionDataPage l_pgeData = l_erRun.Tab<InspectionDataPage>();
            // Picks the first Impregnation item on the data tab before the Polux tab opens. The
            // done-check is simply true, so this step only runs the touch on the main thread.
            l_erRun.Do(() => EditRun.Field<Picker>(l_pgeData, "Impregnation").SelectedIndex = 0, () => true);
            InspectionPoluxMeasurementPage l_pgePolux = l_erRun.Tab<InspectionPoluxMeasurementPage>();

            PoluxRun.Measure(l_erRun);
            // Measuring also stores the chosen paired device's address as the selected device.
            Assert.Equal("00:06:66:A0:00:01", ApplicationSettings.SelectedDeviceID);

            Models.Inspection l_iMeasured = l_erRun.Inspection;
            Assert.Equal(l_astrRecords.Select(X => X.Substring(0, 8)), new[] { l_iMeasured.Measurement1ID, l_iMeasured.Measurement2ID });
            Assert.Equal("PX05-01-0001", l_iMeasured.PoluxSerialNumber);
            // Every force, moisture and sigma value of both measurements, and the average sigma,
            // must have been computed from the device records.
            Assert.All(new object[] { l_iMeasured.Force1, l_iMeasured.Moisture1, l_iMeasured.Sigma1, l_iMeasured.Force2, l_iMeasured.Moisture2, l_iMeasured.Sigma2, l_iMeasured.SigmaAvg }, Assert.NotNull);
            Assert.NotEqual(PoluxResults.Undefined, l_iMeasured.ResultAvg);
            // The save runs in the background, so this polls for up to 20 seconds. It waits until
            // the line's single stored inspection carries the same second measurement string.
            AppRun.Eventually(() => Ui.Run(() => App.Locator.DataProvider.GetInspectionsAsync(l_iMeasured.LineID)).Single().MeasurementString2 == l_iMeasured.MeasurementString2);

            // The detail button of the first measurement's result.
            ImageButton l_ibDetail = l_erRun.Get(() => EditRun.Views<ImageButton>(l_pgePolux).First(X => X.Parent?.Parent?.GetType().Name == "MeasurementResult"));
            // The detail button opens the measurement detail page modally. Popping that page must
            // leave the edit page on top again.
            l_erRun.Do(() => l_ibDetail.Command.Execute(null), () => l_erRun.App.Modals.Last() is pgeMeasurementDetail);
            l_erRun.Do(() => l_erRun.App.Modals.Last().Navigation.PopModalAsync(), () => l_erRun.App.Modals.Last() is EditInspectionPage);
        }

        [Fact]
        public void WithAWrongPoluxCodeTheDeviceRefusesAndTheUserSeesIt()
        {
            // The device keeps its own code while the settings get a different one, so the device
            // refuses the reading.
            PoluxRun.Device(PoluxRun.SampleRecords(3, 7));
            EditRun l_erRun = EditRun.Start("GENERIC");
            PoluxRun.Code("ABC123");

            InspectionPoluxMeasurementPage l_pgePolux = PoluxRun.StartMeasuring(l_erRun);
            var l_pgeCommunication = (pgePoluxCommunication)l_erRun.App.Top;
            // The message counts only once its container has faded in (opacity above zero), not
            // merely when it exists. While the refusal is shown, the edit page cannot be closed.
            l_erRun.Do(() => { }, () => EditRun.Views<Label>(l_pgeCommunication).Any(X => X.Text == "Wrong Polux code" && ((View)X.Parent).Opacity > 0));
            Assert.False(l_erRun.Edit.ClosePage.CanExecute(null));

            // Cancel ends the running measurement. No measurement string is stored, and closing
            // the edit page is allowed again.
            l_erRun.Do(() => EditRun.Views<Button>(l_pgeCommunication).Single(X => X.Text == "Cancel").SendClicked(), () => !EditRun.Bound<bool>(l_pgePolux, "IsPoluxMeasurementRunning"));
            Assert.Null(l_erRun.Inspection.MeasurementString1);
            Assert.True(l_erRun.Edit.ClosePage.CanExecute(null));
        }

        [Fact]
        public void TheTestCodeMeasuresWithTheLibrarysSimulation()
        {
            // No device records are set here. The measurement comes from the library's simulation,
            // which its serial number shows.
            EditRun l_erRun = EditRun.Start("GENERIC");
            PoluxRun.Code("-TEST-");

            PoluxRun.Measure(l_erRun);

            Models.Inspection l_iMeasured = l_erRun.Inspection;
            Assert.Equal("PX05-01-SIMU", l_iMeasured.PoluxSerialNumber);
            Assert.True(l_iMeasured.Measurement1.IsValid && l_iMeasured.Measurement2.IsValid);
            Assert.All(new object[] { l_iMeasured.Force1, l_iMeasured.Moisture1, l_iMeasured.Force2, l_iMeasured.Moisture2 }, Assert.NotNull);
        }
    }
}
