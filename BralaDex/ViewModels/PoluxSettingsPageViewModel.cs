/*
 * Backs a settings page for a Polux device: it reads the device's settings, shows them, and writes
 * changed values back. Loading sends a batch of read commands through SendCommandsToPoluxAsync,
 * fills the serial number, firmware, clock, switch-off delay, orientation and pusher type, then
 * starts a one-second timer that advances the displayed device time. Each update command sends one
 * or two write commands through the same helper, which holds IsCommunicatingWithPolux true while
 * the modal communication page runs. That flag and AreSettingsLoaded drive the CanExecute state of
 * the update commands. Closing clears the loaded state and stops the timer before dismissing the
 * modal page.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using WELRINEX.Polux.Communication;
using BralaDex.Properties;
using BralaDex.Services;
using Xamarin.Forms;
using System.Globalization;

namespace BralaDex.ViewModels
{
    public class PoluxSettingsPageViewModel : ViewModelBase
    {
        /// <summary>
        /// The commands must exist before any property setter runs, because the setters cast them
        /// to RelayCommand and raise CanExecuteChanged on them.
        /// </summary>
        public PoluxSettingsPageViewModel()
        {
            DefineCommands();
        }

        public ICommand ClosePageCommand { get; private set; }
        public ICommand LoadSettingsFromPoluxCommand { get; private set; }

        private bool m_bIsCommunicatingWithPolux;
        private bool m_bAreSettingsLoaded;

        private int? m_nSelectedSwitchOffDelay;
        private string m_strSelectedScreenOrientation;
        private string m_strSelectedPusherType;

        /// <summary>
        /// Guards against starting a second timer and is also the value the timer callback returns,
        /// so setting it false stops the running timer on its next tick.
        /// </summary>
        private bool m_bTimerStarted;

        public string SerialNumber { get; set; }
        public string FirmwareVersion { get; set; }

        private DateTime? m_dtPoluxTime;
        /// <summary>
        /// Extrapolated device clock: the base read from the device plus the seconds the timer has
        /// counted since then. For example, a base of 10:00:00 after 90 ticks gives 10:01:30. It is
        /// null while no valid base has been read.
        /// </summary>
        public DateTime? PoluxTime
        {
            get
            {
                return m_dtPoluxTime?.AddSeconds(m_lSecondsSinceLoadedPoluxTime);
            }
        }
        private long m_lSecondsSinceLoadedPoluxTime;

        public string ActualTime
        {
            // Read anew on every get, in the current culture's short date and long time patterns;
            // the timer raises its change once a second.
            get { return string.Format("{0:d} {0:T}", DateTime.Now); }
        }

        public ICommand UpdateDateTimeCommand { get; private set; }
        public ICommand UpdateSwitchOffDelayCommand { get; private set; }
        public ICommand UpdateScreenOrientationCommand { get; private set; }
        public ICommand UpdatePusherTypeCommand { get; private set; }

        public int[] SwitchOffDelays
        {
            // A new array on each get. The ascending order matters because LoadSettingsAsync picks
            // the first entry not below the device value.
            get { return new int[] { 10, 30, 60, 120, 180, 300, 600, 900, 1800, 3600, 7200, 9999 }; }
        }

        public int? SelectedSwitchOffDelay
        {
            get { return m_nSelectedSwitchOffDelay; }
            set
            {
                // Set returns true only when the value actually changed, so the command is
                // refreshed only then.
                if (Set(ref m_nSelectedSwitchOffDelay, value, false, "SelectedSwitchOffDelay"))
                {
                    ((RelayCommand)UpdateSwitchOffDelayCommand).RaiseCanExecuteChanged();
                }
            }
        }

        public string[] ScreenOrientations
        {
            // The selection is compared with these resource strings by value in the update command
            // and in LoadSettingsAsync, so the same strings must be used in all three places.
            get { return new string[] { Resources.RightHanded, Resources.LeftHanded }; }
        }

        public string SelectedScreenOrientation
        {
            get { return m_strSelectedScreenOrientation; }
            set
            {
                if (Set(ref m_strSelectedScreenOrientation, value, false, "SelectedScreenOrientation"))
                {
                    ((RelayCommand)UpdateScreenOrientationCommand).RaiseCanExecuteChanged();
                }
            }
        }

        public string[] PusherTypes
        {
            get { return new string[] { Resources.Movable, Resources.Fixed }; }
        }

        /// <summary>
        /// Splits FirmwareVersion on '_', '.' and ':' and needs at least six parts. Part 0 is
        /// ignored and parts 1 to 5 are read as day, month, year, hour and minute, so "A_1.2.3_4:5"
        /// gives day 1, month 2, year 3, hour 4, minute 5. A null or empty value, too few parts, or
        /// a non-numeric part yields false.
        /// </summary>
        public bool CanHandleFixedPusher
        {
            get 
            {
                if (String.IsNullOrEmpty(FirmwareVersion))
                    return false;
                string[] arrFirmwareVersion = FirmwareVersion.Split(new char[] { '_', '.', ':' });
                if (arrFirmwareVersion.Length < 6)
                    return false;
                int nDay;
                if (!Int32.TryParse(arrFirmwareVersion[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out nDay))
                    return false;
                int nMonth;
                if (!Int32.TryParse(arrFirmwareVersion[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out nMonth))
                    return false;
                int nYear;
                if (!Int32.TryParse(arrFirmwareVersion[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out nYear))
                    return false;
                int nHour;
                if (!Int32.TryParse(arrFirmwareVersion[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out nHour))
                    return false;
                int nMinute;
                if (!Int32.TryParse(arrFirmwareVersion[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out nMinute))
                    return false;
                DateTime dtFirmwareVersionDate = new DateTime(nYear, nMonth, nDay, nHour, nMinute, 0);
                // A build time equal to the threshold or later counts as able to handle the fixed
                // pusher.
                if (dtFirmwareVersionDate < this.FixedPusherFirmwareVersion)
                    return false;
                return true;
            }
        }

        /// <summary>
        /// The earliest firmware build time that CanHandleFixedPusher accepts; it is compared with
        /// the time parsed from FirmwareVersion.
        /// </summary>
        private readonly DateTime FixedPusherFirmwareVersion = new DateTime(2020, 04, 28, 10, 29, 00);

        public string SelectedPusherType
        {
            get { return m_strSelectedPusherType; }
            set
            {
                if (Set(ref m_strSelectedPusherType, value, false, "SelectedPusherType"))
                {
                    ((RelayCommand)UpdatePusherTypeCommand).RaiseCanExecuteChanged();
                }
            }
        }

        public bool IsCommunicatingWithPolux
        {
            get { return m_bIsCommunicatingWithPolux; }
            set
            {
                // Refreshes the four update commands and the close command, so none of them can
                // run while a communication page is open.
                if (Set(ref m_bIsCommunicatingWithPolux, value, false, "IsCommunicatingWithPolux"))
                {
                    UpdateCommandsCanExecuteState();
                    ((RelayCommand)ClosePageCommand).RaiseCanExecuteChanged();
                }
            }
        }

        public bool AreSettingsLoaded
        {
            get { return m_bAreSettingsLoaded; }
            set
            {
                if (Set(ref m_bAreSettingsLoaded, value, false, "AreSettingsLoaded"))
                {
                    UpdateCommandsCanExecuteState();
                }
            }
        }

        /// <summary>
        /// Called whenever one of the two shared gating flags changes, because every update
        /// command's CanExecute reads both.
        /// </summary>
        private void UpdateCommandsCanExecuteState()
        {
            ((RelayCommand)UpdateDateTimeCommand).RaiseCanExecuteChanged();
            ((RelayCommand)UpdateSwitchOffDelayCommand).RaiseCanExecuteChanged();
            ((RelayCommand)UpdateScreenOrientationCommand).RaiseCanExecuteChanged();
            ((RelayCommand)UpdatePusherTypeCommand).RaiseCanExecuteChanged();
        }

        private void DefineCommands()
        {
            // Gated only on communication, so settings can be loaded before AreSettingsLoaded is
            // true.
            LoadSettingsFromPoluxCommand = new RelayCommand(
                async () => await LoadSettingsAsync(),
                () => !IsCommunicatingWithPolux);

            UpdateDateTimeCommand = new RelayCommand(
                async () =>
                {
                    List<CommandToSend> cmdsToPolux = new List<CommandToSend>();
                    // Date and time are sent as two commands in one batch, and each reads
                    // DateTime.Now separately when it is built.
                    cmdsToPolux.Add(new CommandToSend(Resources.UpdatingPoluxDate, new PoluxCommand(PoluxCommands.SetDate, DateTime.Now)));
                    cmdsToPolux.Add(new CommandToSend(Resources.UpdatingPoluxTime, new PoluxCommand(PoluxCommands.SetTime, DateTime.Now)));
                    ResponseCollection response = await SendCommandsToPoluxAsync(cmdsToPolux.ToArray());
                    // When the device took both, resets the extrapolation base so PoluxTime shows
                    // the phone time just sent, counting up from here.
                    if (response.GetIsSucceed(PoluxCommands.SetDate) && response.GetIsSucceed(PoluxCommands.SetTime))
                    {
                        m_lSecondsSinceLoadedPoluxTime = 0;
                        m_dtPoluxTime = DateTime.Now;
                    }
                },
                () => !IsCommunicatingWithPolux && AreSettingsLoaded);

            // Reading .Value relies on CanExecute requiring a selected delay.
            UpdateSwitchOffDelayCommand = new RelayCommand(
                async () => await SendCommandsToPoluxAsync(new CommandToSend(Resources.UpdatingPoluxTimeout, new PoluxCommand(PoluxCommands.SetAutoSwitchOffTime, SelectedSwitchOffDelay.Value))),
                () => !IsCommunicatingWithPolux && AreSettingsLoaded && SelectedSwitchOffDelay != null);

            UpdateScreenOrientationCommand = new RelayCommand(
                async () =>
                {
                    // Any selection other than LeftHanded, including RightHanded, sends "D";
                    // LoadSettingsAsync maps only "G" back to LeftHanded.
                    string strScreenOrientation = (SelectedScreenOrientation == Resources.LeftHanded) ? "G" : "D";
                    await SendCommandsToPoluxAsync(new CommandToSend(Resources.UpdatingPoluxScreenOrientation, new PoluxCommand(PoluxCommands.SetScreenOrientation, strScreenOrientation)));
                },
                () => !IsCommunicatingWithPolux && AreSettingsLoaded && !String.IsNullOrEmpty(SelectedScreenOrientation));

            UpdatePusherTypeCommand = new RelayCommand(
                async () =>
                {
                    // Fixed sends 30 and 40, Movable sends 50 and 0. The trigger value of 0 for
                    // Movable pairs with LoadSettingsAsync, which reads any nonzero trigger as
                    // Fixed.
                    bool fixedPusher = SelectedPusherType == Resources.Fixed;
                    int nFastScrewDelay = fixedPusher ? 30 : 50;
                    int nFastScrewTimeout = fixedPusher ? 40 : 0;
                    await SendCommandsToPoluxAsync(
                        new CommandToSend(Resources.UpdatingFastScrewDelay, new PoluxCommand(PoluxCommands.SetFastScrewTime, nFastScrewDelay)),
                        new CommandToSend(Resources.UpdatingPoluxScrewInTimeout, new PoluxCommand(PoluxCommands.SetAutoScrewInTrigger, nFastScrewTimeout)));
                },
                () => !IsCommunicatingWithPolux && AreSettingsLoaded && SelectedPusherType != null);

            // Clearing AreSettingsLoaded disables the update commands until the next load, and
            // clearing m_bTimerStarted makes the timer callback return false so the timer stops.
            ClosePageCommand = new RelayCommand(() =>
            {
                AreSettingsLoaded = false;
                m_bTimerStarted = false;
                App.Locator.NavigationServiceWithModal.ModalDismiss();
            },
            () => !IsCommunicatingWithPolux);
        }

        /// <summary>
        /// Sets the communication flag, awaits the modal page that exchanges the given commands in
        /// order, then clears the flag and returns the per-command responses. A failure while
        /// listing devices is swallowed here.
        /// </summary>
        private async Task<ResponseCollection> SendCommandsToPoluxAsync(params CommandToSend[] p_arctsCommands)
        {
            IsCommunicatingWithPolux = true;
            // The device is found by the selected device ID among the paired devices, listed
            // first when this run has not listed them yet; pdPolux is null when no entry matches,
            // as when the listing fails.
            if (PoluxDevice.Items.Count == 0)
            {
                try
                {
                    await PoluxDevice.UpdateDevicesList();
                }
                catch (Exception)
                {
                }
            }
            PoluxDevice pdPolux = PoluxDevice.Items.Find(X => X.ID == ApplicationSettings.SelectedDeviceID);
            // Passes the stored device code and the matched device, which may be null, together
            // with the commands to the modal page.
            ResponseCollection response = await PoluxCommunicator.ShowModalPoluxCommunicationPage(App.Locator.NavigationServiceWithModal.NavigationContext, Resources.UpdatingPoluxSettings, ApplicationSettings.PoluxCode, pdPolux, p_arctsCommands);
            IsCommunicatingWithPolux = false;
            return response;
        }

        private async Task LoadSettingsAsync()
        {
            ResponseCollection response = await SendCommandsToPoluxAsync(
                new CommandToSend(Resources.UpdatingPoluxDate, new PoluxCommand(PoluxCommands.GetSerialNumber)),
                new CommandToSend(Resources.UpdatingPoluxDate, new PoluxCommand(PoluxCommands.GetFirmwareVersion)),
                new CommandToSend(Resources.UpdatingPoluxDate, new PoluxCommand(PoluxCommands.GetDate)),
                new CommandToSend(Resources.UpdatingPoluxDate, new PoluxCommand(PoluxCommands.GetTime)),
                new CommandToSend(Resources.UpdatingPoluxDate, new PoluxCommand(PoluxCommands.GetAutoSwitchOffTime)),
                new CommandToSend(Resources.UpdatingPoluxDate, new PoluxCommand(PoluxCommands.GetScreenOrientation)),
                new CommandToSend(Resources.UpdatingPoluxDate, new PoluxCommand(PoluxCommands.GetAutoScrewInTrigger))
                );

            // A failed read sets the value to null, so a value from an earlier load is not kept.
            // These are auto-properties, so the change is raised by hand.
            if (response.GetIsSucceed(PoluxCommands.GetSerialNumber))
                SerialNumber = response.GetStringContent(PoluxCommands.GetSerialNumber);
            else
                SerialNumber = null;
            RaisePropertyChanged("SerialNumber");

            if (response.GetIsSucceed(PoluxCommands.GetFirmwareVersion))
                FirmwareVersion = response.GetStringContent(PoluxCommands.GetFirmwareVersion);
            else
                FirmwareVersion = null;
            RaisePropertyChanged("FirmwareVersion");
            // CanHandleFixedPusher is derived from FirmwareVersion and has no setter, so its
            // change must be raised here.
            RaisePropertyChanged("CanHandleFixedPusher");

            // The base is replaced only when both reads succeed; otherwise the earlier base and
            // its counter stay as they are.
            if (response.GetIsSucceed(PoluxCommands.GetDate) && response.GetIsSucceed(PoluxCommands.GetTime))
            {
                m_lSecondsSinceLoadedPoluxTime = 0;
                // Cleared first, so a reading of DateTime.MinValue leaves PoluxTime null instead
                // of keeping an old base.
                m_dtPoluxTime = null;
                DateTime dtPoluxDate = response.GetDateContent(PoluxCommands.GetDate);
                DateTime dtPoluxTime = response.GetTimeContent(PoluxCommands.GetTime);
                if (dtPoluxDate > DateTime.MinValue && dtPoluxTime > DateTime.MinValue)
                {
                    // Adds the hour, minute and second of the time reading to the date reading.
                    // For example, a date at 00:00:00 and a time of 14:05:09 give that date at
                    // 14:05:09.
                    m_dtPoluxTime = dtPoluxDate.AddHours(dtPoluxTime.Hour).AddMinutes(dtPoluxTime.Minute).AddSeconds(dtPoluxTime.Second);
                }
            }
            RaisePropertyChanged("PoluxTime");

            // Rounds up to the nearest listed delay: 45 selects 60 and 0 selects 10. A value above
            // 9999 matches no entry and leaves the earlier selection unchanged.
            int nSwitchOffDelay = response.GetIntContent(PoluxCommands.GetAutoSwitchOffTime);
            foreach (int nListedSwitchOffDelay in SwitchOffDelays)
            {
                if (nSwitchOffDelay <= nListedSwitchOffDelay)
                {
                    SelectedSwitchOffDelay = nListedSwitchOffDelay;
                    break;
                }
            }

            // Only "G" maps to LeftHanded; any other reply, including an empty one, maps to
            // RightHanded.
            string strScreenOrientation = response.GetStringContent(PoluxCommands.GetScreenOrientation);
            if (strScreenOrientation == "G")
                SelectedScreenOrientation = Resources.LeftHanded;
            else
                SelectedScreenOrientation = Resources.RightHanded;

            int fastScrewTimeout = response.GetIntContent(PoluxCommands.GetAutoScrewInTrigger);
            // A nonzero auto screw-in trigger means Fixed; UpdatePusherTypeCommand writes 0 only
            // for Movable.
            SelectedPusherType = fastScrewTimeout != 0 ? Resources.Fixed : Resources.Movable;

            // Values from a partly failed load are still shown, but the update commands stay
            // disabled unless every command succeeded.
            AreSettingsLoaded = response.Succeed;
            // Only one timer is started per view model. It keeps running until the page closes.
            if (!m_bTimerStarted)
            {
                m_bTimerStarted = true;
                // Each tick refreshes both clocks and advances the device clock by one second;
                // returning true keeps the timer running.
                Device.StartTimer(TimeSpan.FromSeconds(1), () =>
                    {
                        RaisePropertyChanged("ActualTime");
                        m_lSecondsSinceLoadedPoluxTime++;
                        RaisePropertyChanged("PoluxTime");
                        return m_bTimerStarted;
                    });
            }
        }
    }
}
