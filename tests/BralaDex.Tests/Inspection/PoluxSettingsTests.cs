/*
 * Exercises the Polux settings page opened from the main menu. It reads the device's settings,
 * writes settings and reads them back, and checks the screen when the connection cannot open.
 * OpenSettings gives each call a device with a new address and a chosen clock, picks it on the
 * Polux tab, and then closes the edit page and opens the settings page from the menu. Tap runs a
 * page command on the main thread and waits there until IsCommunicatingWithPolux falls. The clock
 * test in PoluxRuleTests reuses both helpers.
 */
using System;
using System.Linq;
using BralaDex.ViewModels;
using BralaDex.Views;
using WELRINEX.Polux.Forms;
using Xamarin.Forms;
using Xunit;

namespace BralaDex.Tests.InspectionTabs
{
    /// <summary>The Polux settings page, from the main menu, with the device the measurement tab chose (the device stand-in).</summary>
    public class PoluxSettingsTests : IDisposable
    {
        public void Dispose() => EditRun.End();

        /// <summary>A device of its own (its clock and settings start afresh), chosen on the Polux tab; then the settings page.</summary>
        internal static PoluxSettingsPageViewModel OpenSettings(string p_strClock)
        {
            // The random address suffix gives each call a device of its own, so settings written
            // by one test are not read by another. The clock variable sets the device's starting
            // time.
            Environment.SetEnvironmentVariable("BRALADEX_POLUX_ADDRESS", "00:06:66:" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Environment.SetEnvironmentVariable("BRALADEX_POLUX_CLOCK", p_strClock);
            EditRun l_erRun = EditRun.Start("GENERIC");
            PoluxRun.ChooseDevice(l_erRun);
            return OpenSettings(l_erRun);
        }

        /// <summary>Closes the edit page and opens the settings page from the main menu.</summary>
        private static PoluxSettingsPageViewModel OpenSettings(EditRun p_erRun)
        {
            // Closes the edit page, shows the main menu and taps the item at index 5. It waits
            // until the Polux settings page is the top modal page, whose binding context is the
            // view model returned.
            p_erRun.Close();
            p_erRun.App.Do(m => m.DisplayMainMenuCommand.Execute(null), m => m.IsMainMenuVisible);
            p_erRun.App.Do(m => m.MainMenuItems[5].Command.Execute(null), m => p_erRun.App.Modals.LastOrDefault() is PoluxSettingsPage);
            return (PoluxSettingsPageViewModel)p_erRun.App.Top.BindingContext;
        }

        /// <summary>Taps a command of the page, which talks with the device, and waits until it is done.</summary>
        internal static void Tap(PoluxSettingsPageViewModel p_pspvmPage, Func<PoluxSettingsPageViewModel, System.Windows.Input.ICommand> p_fCommand)
        {
            // Execute only starts the talk with the device. Waiting on the main thread until the
            // communicating flag falls means the results are in place when Tap returns.
            Ui.Run(async () =>
            {
                p_fCommand(p_pspvmPage).Execute(null);
                await Ui.Until(() => !p_pspvmPage.IsCommunicatingWithPolux);
            });
        }

        [Fact]
        public void ReadingTheDeviceSettingsShowsThem()
        {
            PoluxSettingsPageViewModel l_pspvmPage = OpenSettings("2021-03-04 05:06:07");

            Tap(l_pspvmPage, X => X.LoadSettingsFromPoluxCommand);

            Assert.True(l_pspvmPage.AreSettingsLoaded);
            // A fresh device started at this clock reports these settings: switch-off delay 600,
            // the first orientation and pusher type, and support for a fixed pusher.
            Assert.Equal(new object[] { "PX05-01-0001", "V_15_06_2020_10:00", 600, l_pspvmPage.ScreenOrientations[0], l_pspvmPage.PusherTypes[0], true },
                         new object[] { l_pspvmPage.SerialNumber, l_pspvmPage.FirmwareVersion, l_pspvmPage.SelectedSwitchOffDelay, l_pspvmPage.SelectedScreenOrientation, l_pspvmPage.SelectedPusherType, l_pspvmPage.CanHandleFixedPusher });
            // The device clock keeps running from its starting time, so a reading up to ten
            // seconds later is accepted.
            Assert.InRange(l_pspvmPage.PoluxTime.Value, new DateTime(2021, 3, 4, 5, 6, 7), new DateTime(2021, 3, 4, 5, 6, 17));
            Ui.Run(() => l_pspvmPage.ClosePageCommand.Execute(null));
        }

        [Fact]
        public void WithBluetoothOffReadingCannotOpenTheConnectionAndCancelReturns()
        {
            Environment.SetEnvironmentVariable("BRALADEX_BLUETOOTH", "off");
            EditRun l_erRun = EditRun.Start("GENERIC");
            InspectionPoluxMeasurementPage l_pgePolux = l_erRun.Tab<InspectionPoluxMeasurementPage>();
            // Waits until the tab reports the failed device list, so no device is chosen when the
            // settings page opens.
            l_erRun.Do(() => { }, () => EditRun.Bound<bool>(l_pgePolux, "IsUpdateDevicesListFailed"));
            PoluxSettingsPageViewModel l_pspvmPage = OpenSettings(l_erRun);

            // Loading opens the communication page, which fades in the open-connection failure.
            // Cancel then ends the communication with no settings loaded, and the page can still
            // be closed.
            l_erRun.Do(() => l_pspvmPage.LoadSettingsFromPoluxCommand.Execute(null), () => l_erRun.App.Modals.LastOrDefault() is pgePoluxCommunication l_pgeTop
                && EditRun.Views<Label>(l_pgeTop).Any(X => X.Text == "Unable to open the connection" && ((View)X.Parent).Opacity > 0));
            l_erRun.Do(() => EditRun.Views<Button>(l_erRun.App.Modals.Last()).Single(X => X.Text == "Cancel").SendClicked(), () => !l_pspvmPage.IsCommunicatingWithPolux);

            Assert.False(l_pspvmPage.AreSettingsLoaded);
            Assert.True(l_pspvmPage.ClosePageCommand.CanExecute(null));
        }

        [Fact]
        public void WrittenDeviceSettingsAreReadBack()
        {
            PoluxSettingsPageViewModel l_pspvmPage = OpenSettings("2021-03-04 05:06:07");
            Tap(l_pspvmPage, X => X.LoadSettingsFromPoluxCommand);

            // Writes a delay of 120, the second screen orientation and the current time to the
            // device, one command each.
            Ui.Run(() => l_pspvmPage.SelectedSwitchOffDelay = 120);
            Tap(l_pspvmPage, X => X.UpdateSwitchOffDelayCommand);
            Ui.Run(() => l_pspvmPage.SelectedScreenOrientation = l_pspvmPage.ScreenOrientations[1]);
            Tap(l_pspvmPage, X => X.UpdateScreenOrientationCommand);
            Tap(l_pspvmPage, X => X.UpdateDateTimeCommand);
            // Clears the two fields on the page, so the next load must fill them from the device
            // and not from the page's own values.
            Ui.Run(() => { l_pspvmPage.SelectedSwitchOffDelay = null; l_pspvmPage.SelectedScreenOrientation = null; });

            Tap(l_pspvmPage, X => X.LoadSettingsFromPoluxCommand);
            Assert.True(l_pspvmPage.AreSettingsLoaded);
            Assert.Equal(new object[] { 120, l_pspvmPage.ScreenOrientations[1] }, new object[] { l_pspvmPage.SelectedSwitchOffDelay, l_pspvmPage.SelectedScreenOrientation });
            // The time written was the test machine's clock, so the value read back must fall
            // between 10 s before and 2 s after now.
            Assert.InRange(l_pspvmPage.PoluxTime.Value, DateTime.Now.AddSeconds(-10), DateTime.Now.AddSeconds(2));
            Ui.Run(() => l_pspvmPage.ClosePageCommand.Execute(null));
        }
    }
}
