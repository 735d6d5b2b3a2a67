/*
 * Keeps the list of picture file paths for the current inspection, lets the user take a new
 * picture, and lets them mark the selected picture for deletion. The constructor creates two
 * commands and subscribes to the edit-inspection view model's property changes. A change of
 * Inspection clears a loaded flag. A switch of TabPageIndex to 4 calls UpdatePicturesList, which
 * refills Pictures on the main thread once per inspection. Capturing, listing and deleting files
 * are handed to the PicturesManager from App.Locator. The busy flags gate the commands and send
 * start and stop notifications through the messenger.
 */
using GalaSoft.MvvmLight.Command;
using BralaDex.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace BralaDex.ViewModels
{
    /// <summary>
    /// Inspection, Set, RaisePropertyChanged and MessengerInstance are used here without being
    /// declared, so they come through InspectionPageViewModelBase.
    /// </summary>
    internal class InspectionPicturesAndRemarksPageViewModel : InspectionPageViewModelBase
    {

        #region Private fields

        /// <summary>
        /// Flag that takes a picture.
        /// </summary>
        private bool m_bIsTakingPicture;

        /// <summary>
        /// Flag that tries to delete a picture.
        /// </summary>
        private bool m_bIsDeletingPicture;

        /// <summary>
        /// Flag that determines if the Picture Delete Failed message is shown.
        /// </summary>
        private bool m_bIsDeletePictureFailedVisible;

        /// <summary>
        /// The flag that determines if the pictures list is updated.
        /// </summary>
        private bool m_bIsPictureListUpdated;

        /// <summary>
        /// The selected picture.
        /// </summary>
        private string m_strSelectedPicture;

        #endregion

        #region Properties

        public ICommand TakePictureCommand { get; private set; }
        public ICommand DeletePictureCommand { get; private set; }
        public ObservableCollection<string> Pictures { get; private set; }

        public string SelectedPicture
        {
            get
            {
                return m_strSelectedPicture;
            }

            set
            {
                // Set returns true only when the value actually changes, so the dependent
                // notifications fire only then. IsPictureSelected and the delete command's
                // CanExecute both read SelectedPicture.
                if (Set(ref m_strSelectedPicture, value))
                {
                    RaisePropertyChanged(() => IsPictureSelected);
                    ((RelayCommand)DeletePictureCommand).RaiseCanExecuteChanged();
                }
            }
        }

        public bool IsPictureSelected
        {
            get
            {
                // Only null counts as no selection here. The delete command's CanExecute also
                // rejects an empty string.
                return SelectedPicture != null;
            }
        }

        public bool IsTakingPicture
        {
            get
            {
                return m_bIsTakingPicture;
            }

            set
            {
                // While true, TakePictureCommand's CanExecute is false, so a second capture cannot
                // start during the permission prompts or the capture.
                if (Set(ref m_bIsTakingPicture, value))
                {
                    ((RelayCommand)TakePictureCommand).RaiseCanExecuteChanged();
                    MessengerInstance.Send(new GalaSoft.MvvmLight.Messaging.NotificationMessage(this, value ? NotificationMessages.TakePictureStarted : NotificationMessages.TakePictureTerminated));
                }
            }
        }

        public bool IsDeletingPicture
        {
            get
            {
                return m_bIsDeletingPicture;
            }

            set
            {
                // Same pattern as IsTakingPicture: the delete command is disabled until the
                // current delete finishes.
                if (Set(ref m_bIsDeletingPicture, value))
                {
                    ((RelayCommand)DeletePictureCommand).RaiseCanExecuteChanged();
                    MessengerInstance.Send(new GalaSoft.MvvmLight.Messaging.NotificationMessage(this, value ? NotificationMessages.TakePictureStarted : NotificationMessages.TakePictureTerminated));
                }
            }
        }

        public bool IsDeletePictureFailedVisible
        {
            get
            {
                return m_bIsDeletePictureFailedVisible;
            }

            set
            {
                Set(ref m_bIsDeletePictureFailedVisible, value);
            }
        }

        #endregion

        #region Constructor

        public InspectionPicturesAndRemarksPageViewModel()
        {
            // Take picture command
            TakePictureCommand = new RelayCommand(async () => await TakePictureAsync(), () => !IsTakingPicture);

            // Delete picture command
            DeletePictureCommand = new RelayCommand(async () => await DeletePictureAsync(), () => !string.IsNullOrEmpty(SelectedPicture) && !IsDeletingPicture);

            // Subscribe for inspection change events
            var inspectionPageViewModel = (EditInspectionPageViewModel)App.Locator.EditInspectionPageViewModel;

            // The handler stays attached to the locator's shared instance for the life of this
            // object and drives the lazy reload of Pictures.
            inspectionPageViewModel.PropertyChanged += EditInspectionPageViewModel_PropertyChanged;
        }

        #endregion

        #region Commands

        /// <summary>
        /// Takes a picture.
        /// </summary>
        private async Task TakePictureAsync()
        {
            // The flag is set before the first await, so the command is already disabled when the
            // permission dialogs appear.
            IsTakingPicture = true;

            // Each of the three permissions is requested only when it is not already granted. The
            // result of each request is not examined, and the capture below runs either way.
            var storageReadStatus = await Permissions.CheckStatusAsync<Permissions.StorageRead>();

            if (storageReadStatus != PermissionStatus.Granted)
            {
                await Permissions.RequestAsync<Permissions.StorageRead>();
            }
            
            var storageWriteStatus = await Permissions.CheckStatusAsync<Permissions.StorageWrite>();

            if (storageWriteStatus != PermissionStatus.Granted)
            {
                await Permissions.RequestAsync<Permissions.StorageWrite>();
            }

            var cameraStatus = await Permissions.CheckStatusAsync<Permissions.Camera>();

            if (cameraStatus != PermissionStatus.Granted)
            {
                await Permissions.RequestAsync<Permissions.Camera>();
            }

            // Only a non-empty path is appended, so an empty or null result leaves Pictures
            // unchanged.
            var pictureFilePath = await App.Locator.PicturesManager.TakePictureAsync(Inspection.ID);

            if (!string.IsNullOrEmpty(pictureFilePath))
            {
                Pictures.Add(pictureFilePath);
            }

            IsTakingPicture = false;
        }

        /// <summary>
        /// Tries to delete a picture.
        /// </summary>
        private async Task DeletePictureAsync()
        {
            IsDeletingPicture = true;

            // The file is only marked through the manager, and it leaves the list only after that
            // call completes.
            await App.Locator.PicturesManager.MarkPictureToDeleteAsync(SelectedPicture);

            // Remove must run before SelectedPicture is cleared, because it uses that value to
            // find the entry.
            Pictures.Remove(SelectedPicture);

            // Clearing the selection also raises IsPictureSelected and disables the delete command
            // through the setter.
            SelectedPicture = null;

            IsDeletingPicture = false;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Updates the pictures list.
        /// </summary>
        public void UpdatePicturesList()
        {
            // The guard makes repeated calls no-ops until the Inspection change handler resets the
            // flag.
            if (m_bIsPictureListUpdated)
            {
                return;
            }

            // The flag is set before dispatching, so calls made while the main-thread work is
            // still pending return early.
            m_bIsPictureListUpdated = true;

            // Pictures is bound to the view, so clearing and filling it happen on the UI thread.
            Device.BeginInvokeOnMainThread(async () =>
            {
                SelectedPicture = null;

                if (Inspection == null)
                {
                    // With no inspection the list is emptied, and the flag stays true until
                    // Inspection changes again.
                    Pictures?.Clear();
                    RaisePropertyChanged(nameof(Pictures));
                    return;
                }

                if (Pictures == null)
                {
                    Pictures = new ObservableCollection<string>();
                    // The collection's reference changed and its private setter raises nothing, so
                    // the notification is sent explicitly. In the else branch the same instance is
                    // cleared, and bindings see the reset through the collection itself.
                    RaisePropertyChanged(nameof(Pictures));
                }
                else
                {
                    Pictures.Clear();
                }

                // Paths are appended in the order returned. For example, three returned paths give
                // a list of exactly three items.
                var pictures = await App.Locator.PicturesManager.GetPicturesFilesPathsAsync(Inspection.ID);

                foreach (var picture in pictures)
                {
                    Pictures.Add(picture);
                }
            });
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Called when a property in the edit inspection view model changes.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void EditInspectionPageViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(EditInspectionPageViewModel.Inspection):
                    {
                        // This only marks the list stale. Nothing reloads until TabPageIndex
                        // changes to 4.
                        m_bIsPictureListUpdated = false;
                        break;
                    }

                case nameof(EditInspectionPageViewModel.TabPageIndex):
                    {
                        // The index is re-read from the locator instead of sender. Only 4 triggers
                        // a load, and the flag turns later visits to the same inspection into
                        // no-ops.
                        if (((EditInspectionPageViewModel)App.Locator.EditInspectionPageViewModel).TabPageIndex == 4)
                        {
                            UpdatePicturesList();
                        }

                        break;
                    }
            }
        }

        #endregion

    }
}
