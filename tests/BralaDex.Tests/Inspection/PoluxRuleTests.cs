/*
 * Checks the rules under the Polux tab and the Polux settings page. Replacing measurements already
 * taken needs the user's consent. The code sent to the device can come from the settings or from
 * the device's saved code. A missing code blocks measuring. The paired-device list reports success
 * or failure. The settings page's clock stops ticking once the page closes. Device state goes into
 * environment variables through PoluxRun before EditRun.Start, and Dispose ends the edit run after
 * each test.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using BralaDex.Services;
using BralaDex.ViewModels;
using BralaDex.Views;
using Xamarin.Forms;
using Xunit;

namespace BralaDex.Tests.InspectionTabs
{
    /// <summary>The rules the Polux tab and the Polux settings page rest on.</summary>
    public class PoluxRuleTests : IDisposable
    {
        public void Dispose() => EditRun.End();

        /// <summary>
        /// A text counts as shown only when both the label and its parent are visible. A label
        /// hidden through its container does not count.
        /// </summary>
        private static bool Shown(Page p_pgePage, string p_strText) => EditRun.Views<Label>(p_pgePage).Any(X => X.Text == p_strText && X.IsVisible && ((View)X.Parent).IsVisible);

        /// <summary>
        /// With OK the second reading replaces the first, so Measurement1ID comes from record 11.
        /// With Cancel it still comes from record 3.
        /// </summary>
        [Theory]
        [InlineData("OK", 11)]
        [InlineData("Cancel", 3)]
        public void MeasurementsAlreadyThereAreReplacedOnlyIfTheUserAgrees(string p_strAnswer, int p_nFirstRecordKept)
        {
            PoluxRun.Device(PoluxRun.SampleRecords(3, 7));
            EditRun l_erRun = EditRun.Start("GENERIC");
            PoluxRun.Code(PoluxRun.DEVICE_CODE);
            PoluxRun.Measure(l_erRun);
            // Gives the device new records after the first reading, so a second reading would
            // bring different IDs.
            PoluxRun.Device(PoluxRun.SampleRecords(11, 12));

            // Queues the answer to the replace prompt before measuring again. The prompt's title
            // is checked below.
            l_erRun.App.Answer(p_strAnswer);
            PoluxRun.Measure(l_erRun);

            Assert.Equal("Replace the measurements", l_erRun.App.Asked.Last().Title);
            Assert.Equal(PoluxRun.SampleRecords(p_nFirstRecordKept)[0].Substring(0, 8), l_erRun.Inspection.Measurement1ID);
        }

        /// <summary>
        /// In the first case the settings code equals the device's code. In the second, the
        /// settings hold ABCDEF and the device's own code is saved for its serial. Both cases must
        /// end with the device's serial stored, meaning the reading went through.
        /// </summary>
        [Theory]
        [InlineData(PoluxRun.DEVICE_CODE, null)]
        [InlineData("ABCDEF", PoluxRun.DEVICE_CODE)]
        public void TheCodeSentIsTheSettingsOrWhileItIsTheDefaultTheDevicesOwn(string p_strSettingsCode, string p_strDeviceCode)
        {
            PoluxRun.Device(PoluxRun.SampleRecords(3, 7));
            EditRun l_erRun = EditRun.Start("GENERIC");
            PoluxRun.Code(p_strSettingsCode);
            if (p_strDeviceCode != null)
            {
                // Saves a code against the device serial, and only in the case where the settings
                // code differs from the device's code.
                Ui.Run(() => ApplicationSettings.SavePoluxCode("PX05-0001", p_strDeviceCode));
            }

            PoluxRun.Measure(l_erRun);

            Assert.Equal("PX05-01-0001", l_erRun.Inspection.PoluxSerialNumber);
        }

        [Fact]
        public void WithoutPoluxCodeNothingIsMeasuredUntilTheSettingsGiveOne()
        {
            EditRun l_erRun = EditRun.Start("GENERIC");
            InspectionPoluxMeasurementPage l_pgePolux = PoluxRun.ChooseDevice(l_erRun);
            var l_spvmSettings = (SettingsPageViewModel)App.Locator.SettingsPageViewModel;

            // An empty code shows the invalid-code text and disables MeasureCommand. Setting the
            // device's code through the same settings view model clears both on the open tab.
            Ui.Run(() => l_spvmSettings.PoluxCode = "");
            Assert.True(l_erRun.Get(() => Shown(l_pgePolux, "The Polux code is not valid.")));
            Assert.False(l_erRun.Get(() => EditRun.Command(l_pgePolux, "MeasureCommand").CanExecute(null)));

            Ui.Run(() => l_spvmSettings.PoluxCode = PoluxRun.DEVICE_CODE);
            Assert.False(l_erRun.Get(() => Shown(l_pgePolux, "The Polux code is not valid.")));
            Assert.True(l_erRun.Get(() => EditRun.Command(l_pgePolux, "MeasureCommand").CanExecute(null)));
        }

        [Theory]
        [InlineData("on", 1, false)]
        [InlineData("off", 0, true)]
        public void ThePairedDevicesAreListedOrTheFailureIsShown(string p_strBluetooth, int p_nDevices, bool p_bFailureShown)
        {
            // The Bluetooth variable is read when the app starts. "on" lists one paired device;
            // "off" lists none and shows the failure text.
            Environment.SetEnvironmentVariable("BRALADEX_BLUETOOTH", p_strBluetooth);
            EditRun l_erRun = EditRun.Start("GENERIC");
            InspectionPoluxMeasurementPage l_pgePolux = l_erRun.Tab<InspectionPoluxMeasurementPage>();
            // Polls until both the failure text and the picker's item count match the case.
            l_erRun.Do(() => { }, () => Shown(l_pgePolux, "The list of paired devices could not be read.") == p_bFailureShown && EditRun.Views<Picker>(l_pgePolux).Single().Items.Count == p_nDevices);

            // The no-device text is shown exactly when the list is empty.
            Assert.Equal(p_nDevices == 0, l_erRun.Get(() => Shown(l_pgePolux, "No paired Polux device.")));
        }

        [Fact]
        public void ThePoluxSettingsClockStopsWhenThePageCloses()
        {
            PoluxSettingsPageViewModel l_pspvmPage = PoluxSettingsTests.OpenSettings("2021-03-04 05:06:07");
            PoluxSettingsTests.Tap(l_pspvmPage, X => X.LoadSettingsFromPoluxCommand);
            int l_nTicks = 0;
            // The test thread is asleep while ticks arrive, so they come from another thread and
            // the count is updated with Interlocked.
            PropertyChangedEventHandler l_pcehTick = (s, e) => { if (e.PropertyName == "ActualTime") Interlocked.Increment(ref l_nTicks); };
            l_pspvmPage.PropertyChanged += l_pcehTick;

            // 1.5 s while the page is open is enough for at least one ActualTime tick.
            Thread.Sleep(1500);
            Assert.True(l_nTicks > 0);
            Ui.Run(() => l_pspvmPage.ClosePageCommand.Execute(null));
            // The 1.2 s after closing lets a tick already under way land before the count is
            // reset. Then 2.2 s with no tick shows the clock stopped.
            Thread.Sleep(1200);
            l_nTicks = 0;
            Thread.Sleep(2200);

            l_pspvmPage.PropertyChanged -= l_pcehTick;
            Assert.Equal(0, l_nTicks);
        }
    }
}
