using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using WELRINEX.Polux.Communication;
using WELRINEX.Polux.Measurement;
using BralaDex.Models;
using BralaDex.Services;
using Xamarin.Forms;

namespace BralaDex.ViewModels
{
    /// <summary>
    /// Lists the paired Polux devices and reads the pole's measurements from the chosen one.
    /// </summary>
    internal class InspectionPoluxMeasurementPageViewModel : InspectionPageViewModelBase
    {
        List<PoluxDevice> m_arpdDevices = new List<PoluxDevice>();
        PoluxDevice m_pdSelectedDevice;
        bool m_bIsUpdateDevicesListFailed = false;
        bool m_bIsPoluxMeasurementRunning = false;

        public ICommand MeasureCommand { get; private set; }

        public List<PoluxDevice> Devices => m_arpdDevices;
        public bool HasNoDevice => m_arpdDevices.Count == 0;

        public bool IsUpdateDevicesListFailed
        {
            get => m_bIsUpdateDevicesListFailed;
            private set => Set(ref m_bIsUpdateDevicesListFailed, value);
        }

        /// <summary>
        /// The chosen device is kept in the settings; clearing the picker keeps the last one.
        /// </summary>
        public PoluxDevice SelectedDevice
        {
            get => m_pdSelectedDevice;
            set
            {
                if (Set(ref m_pdSelectedDevice, value))
                {
                    if (value != null)
                        ApplicationSettings.SelectedDeviceID = value.ID;
                    RaisePropertyChanged(nameof(IsPoluxCodeInvalid));
                    ((RelayCommand)MeasureCommand).RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// The code of the settings, or the device's own code while the settings keep the default
        /// one.
        /// </summary>
        public string PoluxCode
        {
            get
            {
                if (ApplicationSettings.IsPoluxCodeDefault && SelectedDevice != null)
                    return ApplicationSettings.GetPoluxCode(SelectedDevice.Name);
                return ApplicationSettings.PoluxCode;
            }
        }

        /// <summary>
        /// An empty code cannot be sent to the device.
        /// </summary>
        public bool IsPoluxCodeInvalid => string.IsNullOrEmpty(PoluxCode);

        public bool IsPoluxMeasurementRunning
        {
            get => m_bIsPoluxMeasurementRunning;
            private set
            {
                // Busy state is broadcast so the editor blocks closing during the reading.
                if (Set(ref m_bIsPoluxMeasurementRunning, value))
                {
                    MessengerInstance.Send(new NotificationMessage(this, value ? NotificationMessages.PoluxMeasurementStarted : NotificationMessages.PoluxMeasurementTerminated));
                    ((RelayCommand)MeasureCommand).RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// The measurement locations alone are shown until the inspection has its measurements.
        /// </summary>
        public bool IsShowOnlyGeneric => Inspection == null || !Inspection.HasMeasurement;
        public bool IsMeasurement3Visible => Customer.Current?.MeasurementsCount >= 3;
        public bool IsMeasurement4Visible => Customer.Current?.MeasurementsCount >= 4;

        public InspectionPoluxMeasurementPageViewModel()
        {
            Customer.CustomerChanged += Customer_CustomerChanged;

            MeasureCommand = new RelayCommand(async () => await MeasureAsync(), () => !IsPoluxMeasurementRunning && SelectedDevice != null && !IsPoluxCodeInvalid);

            MessengerInstance.Register<NotificationMessage>(this, delegate (NotificationMessage p_nmMessage)
                                                                  {
                                                                      if (p_nmMessage.Notification == NotificationMessages.PoluxCodeChanged)
                                                                      {
                                                                          RaisePropertyChanged(nameof(IsPoluxCodeInvalid));
                                                                          ((RelayCommand)MeasureCommand).RaiseCanExecuteChanged();
                                                                      }
                                                                  });
        }

        async Task UpdateDevicesListAsync()
        {
            string l_strSelectedDeviceID = ApplicationSettings.SelectedDeviceID;
            IsUpdateDevicesListFailed = false;
            try
            {
                await PoluxDevice.UpdateDevicesList();
            }
            catch (Exception)
            {
                IsUpdateDevicesListFailed = true;
            }

            // A new list is handed to the picker, which keeps no reference to the shared one.
            m_arpdDevices = new List<PoluxDevice>(PoluxDevice.Items);
            RaisePropertyChanged(() => Devices);
            RaisePropertyChanged(() => HasNoDevice);

            SelectedDevice = m_arpdDevices.Find(X => X.ID == l_strSelectedDeviceID);
        }

        /// <summary>
        /// Reads the serial number, the firmware, the force factor and the customer's count of
        /// measurements; each GetMeasurement gives the device's next stored measurement.
        /// </summary>
        async Task MeasureAsync()
        {
            IsPoluxMeasurementRunning = true;

            int l_nMeasurementsCount = Customer.Current.MeasurementsCount;
            string[] l_arstrCaptions = { Properties.Resources.LoadMeasurementMeas1, Properties.Resources.LoadMeasurementMeas2, Properties.Resources.LoadMeasurementMeas3, Properties.Resources.LoadMeasurementMeas4 };

            List<CommandToSend> l_arctsCommands = new List<CommandToSend>();
            l_arctsCommands.Add(new CommandToSend(Properties.Resources.LoadMeasurementSerial, new PoluxCommand(PoluxCommands.GetSerialNumber)));
            l_arctsCommands.Add(new CommandToSend(Properties.Resources.GetFirmwareVersion, new PoluxCommand(PoluxCommands.GetFirmwareVersion)));
            l_arctsCommands.Add(new CommandToSend(Properties.Resources.GetForceFactor, new PoluxCommand(PoluxCommands.GetForceFactor)));
            for (int l_nIndex = 0; l_nIndex < l_nMeasurementsCount; l_nIndex++)
                l_arctsCommands.Add(new CommandToSend(l_arstrCaptions[l_nIndex], new PoluxCommand(PoluxCommands.GetMeasurement)));

            ResponseCollection l_rcResponses = await PoluxCommunicator.ShowModalPoluxCommunicationPage(App.Locator.NavigationServiceWithModal.NavigationContext, Properties.Resources.LoadMeasurementTitle, PoluxCode, SelectedDevice, l_arctsCommands.ToArray());

            // The measurements are kept only when every command got its right reply, and the
            // ones already there only when the user agrees.
            if (l_rcResponses.Succeed && l_rcResponses.Count == l_arctsCommands.Count
                && (!Inspection.HasMeasurement || await Acr.UserDialogs.UserDialogs.Instance.ConfirmAsync(Properties.Resources.InspectionPoluxMeasurementPageOverwriteConfirmation, Properties.Resources.InspectionPoluxMeasurementPageOverwriteConfirmationTitle, Properties.Resources.OK, Properties.Resources.Cancel)))
            {
                string l_strFirmwareVersion = l_rcResponses.GetStringContent(PoluxCommands.GetFirmwareVersion);
                int l_nForceFactor = l_rcResponses.GetIntContent(PoluxCommands.GetForceFactor);

                // One save for all the values.
                Inspection.BeginUpdate();
                Inspection.PoluxSerialNumber = l_rcResponses.GetStringContent(PoluxCommands.GetSerialNumber);
                for (int l_nIndex = 0; l_nIndex < l_nMeasurementsCount; l_nIndex++)
                {
                    string l_strMeasurement = new PoluxMeasurement(l_rcResponses.GetStringContent(PoluxCommands.GetMeasurement, l_nIndex), l_strFirmwareVersion, l_nForceFactor).XMLString;
                    switch (l_nIndex)
                    {
                        case 0:
                            Inspection.MeasurementString1 = l_strMeasurement;
                            break;
                        case 1:
                            Inspection.MeasurementString2 = l_strMeasurement;
                            break;
                        case 2:
                            Inspection.MeasurementString3 = l_strMeasurement;
                            break;
                        case 3:
                            Inspection.MeasurementString4 = l_strMeasurement;
                            break;
                    }
                }
                await Inspection.EndUpdateAsync();

                // The locations layout reads the measurements through the inspection.
                RaisePropertyChanged(() => Inspection);
                RaisePropertyChanged(() => IsShowOnlyGeneric);
            }

            IsPoluxMeasurementRunning = false;
        }

        /// <summary>
        /// The paired devices are listed again each time an inspection is opened.
        /// </summary>
        protected override void OnEditedInspectionChanged()
        {
            RaisePropertyChanged(() => IsShowOnlyGeneric);
            if (Inspection != null)
                Device.BeginInvokeOnMainThread(async () => await UpdateDevicesListAsync());
        }

        void Customer_CustomerChanged(object sender, EventArgs e)
        {
            RaisePropertyChanged(() => IsMeasurement3Visible);
            RaisePropertyChanged(() => IsMeasurement4Visible);
        }
    }
}
