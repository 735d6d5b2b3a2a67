/*
 * Gets a GPS position for the edited inspection and briefly shows whether the attempt worked.
 * IsGetPositionRunning broadcasts GetPositionStarted and GetPositionTerminated, which
 * EditInspectionPageViewModel uses to block closing during the request. GetLocationAsync makes
 * sure location permission has been asked for, applies the accuracy and timeout from application
 * settings, and stores the position on the inspection, treating any exception as failure. The
 * result indicators are then shown and hidden again two seconds later by a one-shot timer.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace BralaDex.ViewModels
{
    internal class InspectionLocationPageViewModel : InspectionPageViewModelBase
    {
        bool m_bIsGetPositionRunning = false;

        public ICommand GetLocationCommand { get; private set; }
        
        public bool IsGetPositionResultVisible { get; private set; }
        public bool IsGetPositionSucceedVisible { get; private set; }
        public bool IsGetPositionFailedVisible { get; private set; }

        public bool IsGetPositionRunning
        {
            get { return m_bIsGetPositionRunning; }
            private set
            {
                // The notification is sent only on an actual change, so each Started message is
                // paired with at most one Terminated message.
                if (Set(ref m_bIsGetPositionRunning, value))
                    MessengerInstance.Send(new NotificationMessage(this, value ? NotificationMessages.GetPositionStarted : NotificationMessages.GetPositionTerminated));
            }
        }

        public InspectionLocationPageViewModel()
        {
            GetLocationCommand = new RelayCommand(async () => await GetLocationAsync());
        }

        async Task GetLocationAsync()
        {
            IsGetPositionRunning = true;
            
            // The outcome of the request is not checked. The position call below runs either way,
            // and any exception it throws is reported as a failure.
            if (await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>() != PermissionStatus.Granted)
                await Permissions.RequestAsync<Permissions.LocationWhenInUse>();

            bool l_bSucceed = true;

            try
            {
                CrossGeolocator.Current.DesiredAccuracy = Services.ApplicationSettings.GPSDesiredAccuracy;

                // GPSTimeout is multiplied by 1000 before being passed as milliseconds, so a
                // setting of 30 gives a 30-second timeout.
                Position l_pPosition = await CrossGeolocator.Current.GetPositionAsync(TimeSpan.FromMilliseconds(Services.ApplicationSettings.GPSTimeout * 1000));
                Inspection.SetPosition(l_pPosition);
            }
            catch(Exception)
            {
                l_bSucceed = false;
            }

            // Cleared before the result is shown, so closing is re-enabled even when the attempt
            // failed.
            IsGetPositionRunning = false;

            SetPositionResultVisibility(true, l_bSucceed);

            // The callback returns false, so the timer fires only once and hides the indicators
            // after two seconds.
            Device.StartTimer(new TimeSpan(0, 0, 2), delegate()
                                                  {
                                                      SetPositionResultVisibility(false);
                                                      return false;
                                                  });
        }

        /// <summary>
        /// These properties have plain private setters that do not notify, so the three
        /// PropertyChanged calls at the end are what update the bindings.
        /// </summary>
        void SetPositionResultVisibility(bool p_bShow, bool p_bSucceed = false)
        {
            if (p_bShow)
            {
                IsGetPositionSucceedVisible = p_bSucceed;
                IsGetPositionFailedVisible = !p_bSucceed;
                IsGetPositionResultVisible = true;
            }
            else
            {
                IsGetPositionSucceedVisible = false;
                IsGetPositionFailedVisible = false;
                IsGetPositionResultVisible = false;
            }
            
            RaisePropertyChanged(() => IsGetPositionSucceedVisible);
            RaisePropertyChanged(() => IsGetPositionFailedVisible);
            RaisePropertyChanged(() => IsGetPositionResultVisible);
        }
    }
}
