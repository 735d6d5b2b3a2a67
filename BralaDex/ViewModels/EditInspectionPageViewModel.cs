/*
 * Holds the inspection being edited in a modal page and keeps that page from closing while a
 * location fix, Polux measurement or picture capture is in progress. The constructor subscribes to
 * messenger notifications: the edition-terminated, deleted and clean-data messages clear the
 * inspection, while each started/terminated pair sets or clears a busy flag and makes ClosePage
 * re-query CanExecute. ClosePage dismisses the modal and then broadcasts
 * InspectionEditionTerminated, which this same instance receives and uses to set Inspection to
 * null. The inspection arrives through SetParameter, and the inspection tab view models read
 * Inspection and ClosePage from this shared instance.
 */
using System.Diagnostics;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using BralaDex.Models;

namespace BralaDex.ViewModels
{
    public class EditInspectionPageViewModel : ViewModelBase, IParameter
    {
        /// <summary>
        /// The inspection currently open for editing, or null when no edit is open.
        /// </summary>
        Inspection m_iInspection;
        /// <summary>
        /// Index of the selected tab, reset to 0 whenever a different inspection is assigned.
        /// </summary>
        int m_nTabPageIndex = 0;
        /// <summary>
        /// Busy flags for the three long operations. A "Started" notification sets one and the
        /// matching "Terminated" notification clears it. While any of them is true, ClosePage
        /// cannot execute.
        /// </summary>
        bool m_bIsGetLocationRunning = false;
        bool m_bIsPoluxMeasurementRunning = false;
        bool m_bIsTakePictureRunning = false;

        public Inspection Inspection
        {
            get { return m_iInspection; }
            set
            {
                // Set returns true only when the value actually changes, so assigning the same
                // inspection again keeps the current tab. A different inspection, or null, returns
                // to the first tab. Set also raises PropertyChanged for Inspection, which
                // InspectionPageViewModelBase relies on to refresh every tab.
                if (Set(ref m_iInspection, value))
                    TabPageIndex = 0;
            }
        }

        public int TabPageIndex
        {
            get { return m_nTabPageIndex; }
            set { Set(ref m_nTabPageIndex, value); }
        }

        public ICommand ClosePage { get; private set; }

        public EditInspectionPageViewModel()
        {
            MessengerInstance.Register<NotificationMessage>(this,
                                                            delegate (NotificationMessage p_nmMessage)
                                                            {
                                                                // Ending the edit, deleting the inspection and
                                                                // cleaning data all drop the reference, which also
                                                                // resets the tab index through the Inspection
                                                                // setter.
                                                                if (p_nmMessage.Notification == NotificationMessages.InspectionEditionTerminated)
                                                                {
                                                                    Inspection = null;
                                                                }
                                                                else if (p_nmMessage.Notification == NotificationMessages.InspectionDeleted)
                                                                {
                                                                    Inspection = null;
                                                                }
                                                                else if (p_nmMessage.Notification == NotificationMessages.CleanDataTerminated)
                                                                {
                                                                    Inspection = null;
                                                                }
                                                                else if (p_nmMessage.Notification == NotificationMessages.GetPositionStarted)
                                                                {
                                                                    // The cast holds because ClosePage is always created
                                                                    // as a RelayCommand below. Raising CanExecuteChanged
                                                                    // makes bound controls re-evaluate the busy flags
                                                                    // right away.
                                                                    m_bIsGetLocationRunning = true;
                                                                    ((RelayCommand)ClosePage).RaiseCanExecuteChanged();
                                                                }
                                                                else if (p_nmMessage.Notification == NotificationMessages.GetPositionTerminated)
                                                                {
                                                                    m_bIsGetLocationRunning = false;
                                                                    ((RelayCommand)ClosePage).RaiseCanExecuteChanged();
                                                                }
                                                                else if (p_nmMessage.Notification == NotificationMessages.PoluxMeasurementStarted)
                                                                {
                                                                    m_bIsPoluxMeasurementRunning = true;
                                                                    ((RelayCommand)ClosePage).RaiseCanExecuteChanged();
                                                                }
                                                                else if (p_nmMessage.Notification == NotificationMessages.PoluxMeasurementTerminated)
                                                                {
                                                                    m_bIsPoluxMeasurementRunning = false;
                                                                    ((RelayCommand)ClosePage).RaiseCanExecuteChanged();
                                                                }
                                                                else if (p_nmMessage.Notification == NotificationMessages.TakePictureStarted)
                                                                {
                                                                    m_bIsTakePictureRunning = true;
                                                                    ((RelayCommand)ClosePage).RaiseCanExecuteChanged();
                                                                }
                                                                else if (p_nmMessage.Notification == NotificationMessages.TakePictureTerminated)
                                                                {
                                                                    m_bIsTakePictureRunning = false;
                                                                    ((RelayCommand)ClosePage).RaiseCanExecuteChanged();
                                                                }
                                                            });

            // The modal is dismissed before the notification is sent. That notification also
            // reaches this instance's own handler, so Inspection becomes null only after the page
            // is gone. The Trace lines mark how far the close sequence got.
            ClosePage = new RelayCommand(delegate
                                         {
                                             Trace.WriteLine("ClosePage 1");
                                             App.Locator.NavigationServiceWithModal.ModalDismiss();
                                             Trace.WriteLine("ClosePage 2");
                                             MessengerInstance.Send(new NotificationMessage(this, NotificationMessages.InspectionEditionTerminated));
                                             Trace.WriteLine("ClosePage 3");
                                         },
                                         delegate
                                         {
                                             // Returns false while any operation runs. For
                                             // example, after GetPositionStarted the close button
                                             // stays disabled until GetPositionTerminated clears
                                             // the location flag.
                                             if (m_bIsGetLocationRunning)
                                                 return false;
                                             if (m_bIsPoluxMeasurementRunning)
                                                 return false;
                                             if (m_bIsTakePictureRunning)
                                                 return false;
                                             return true;
                                         });
        }

        /// <summary>
        /// Implements IParameter. The "as" cast turns null or any non-Inspection parameter into
        /// null, which clears the edit.
        /// </summary>
        public void SetParameter(object parameter)
        {
            Inspection = parameter as Inspection;
        }
    }
}
