/*
 * Backs the settings page: each bindable property mirrors one ApplicationSettings value in a
 * private field. The constructor fills every field straight from ApplicationSettings without going
 * through the setters, so opening the page stores nothing and sends no messages. Afterwards each
 * setter uses MVVM Light's Set, which returns true only when the value changed, and only then
 * writes through to ApplicationSettings and, for some properties, updates UnitsConverter or
 * broadcasts a NotificationMessage. The static Customer.CustomerChanged event keeps the shown
 * customer and the file-exchange flags current.
 */
using System;
using System.Collections.Generic;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Views;
using BralaDex.Models;
using BralaDex.Services;
using BralaDex.Views;

namespace BralaDex.ViewModels
{
	/// <summary>
	/// Manage application settings
	/// </summary>
	public class SettingsPageViewModel : ViewModelBase
	{
		/// <summary>
		/// Starting values; the constructor overwrites them, like every other setting field,
		/// with the stored ones.
		/// </summary>
		int m_nGPSTimeout = 30;
		int m_nGPSDesiredAccuracy = 50;
		/// <summary>
		/// While nothing is stored, the constructor replaces this with ApplicationSettings' own
		/// default of 350, so 680 is not what the page shows.
		/// </summary>
		int m_nExcelCommentPictureHeight = 680;

		/// <summary>
		/// The customer is read at construction and again on each CustomerChanged.
		/// </summary>
		Customer m_cSelected;
		/// <summary>
		/// These hold IDName items found by the stored abbreviations, not the abbreviations
		/// themselves.
		/// </summary>
		IDName m_inDimensionsSystemOfUnits;
		IDName m_inStrengthSystemOfUnits;
		IDName m_inTagType;

		string m_strPoluxCode;

		string m_strSFTPServerAddress;
		string m_strSFTPServerPort;
		string m_strSFTPUserName;
		string m_strSFTPPassword;
		string m_strSFTPSubfolderName;

		string m_strSMBServerAddress;
		string m_strSMBUserDomain;
		string m_strSMBUserName;
		string m_strSMBPassword;
		string m_strSMBSubfolderName;

		bool m_bExtendedVisual;

		public Customer SelectedCustomer
		{
			get => m_cSelected;
		}

		public IDName SelectedDimensionsSystemOfUnits
		{
			get => m_inDimensionsSystemOfUnits;
			set
			{
				if (Set(ref m_inDimensionsSystemOfUnits, value))
				{
					ApplicationSettings.DimensionsSystemOfUnitsID = value.Abbreviation;
					// Besides storing the choice, switches the live converter so later conversions
					// use the new system at once.
					UnitsConverter.CurrentDimensionsSystem = value.GetEnumeratorValue<SystemsOfUnits>();
				}
			}
		}

		public IDName SelectedStrengthSystemOfUnits
		{
			get => m_inStrengthSystemOfUnits;
			set
			{
				if (Set(ref m_inStrengthSystemOfUnits, value))
				{
					ApplicationSettings.StrengthSystemOfUnitsID = value.Abbreviation;
					UnitsConverter.CurrentStrengthSystem = value.GetEnumeratorValue<SystemsOfUnits>();
				}
			}
		}

		public IDName SelectedTagType
		{
			get => m_inTagType;
			set
			{
				if (Set(ref m_inTagType, value))
				{
					ApplicationSettings.TagTypeID = value.Abbreviation;
					// The stored value is written before the message, so receivers reading
					// ApplicationSettings.TagType already see the new type.
					MessengerInstance.Send<NotificationMessage>(new NotificationMessage(this, NotificationMessages.TagTypeChanged));
				}
			}
		}

		public string PoluxCode
		{
			get => m_strPoluxCode;
			set
			{
				if (Set(ref m_strPoluxCode, value))
				{
					// The stored code is upper-cased while the field keeps the typed text, e.g.
					// "abc" is saved as "ABC" but shows as "ABC" only when the page is next
					// constructed.
					ApplicationSettings.PoluxCode = value?.ToUpper();
					MessengerInstance.Send<NotificationMessage>(new NotificationMessage(this, NotificationMessages.PoluxCodeChanged));
				}
			}
		}

		public string SFTPServerAddress
		{
			get => m_strSFTPServerAddress;
			set
			{
				if (Set(ref m_strSFTPServerAddress, value))
				{
					ApplicationSettings.SFTPServerAddress = value;
				}
			}
		}
		public string SFTPServerPort
		{
			get => m_strSFTPServerPort;
			set
			{
				if (Set(ref m_strSFTPServerPort, value))
				{
					ApplicationSettings.SFTPServerPort = value;
				}
			}
		}
		public string SFTPUserName
		{
			get => m_strSFTPUserName;
			set
			{
				if (Set(ref m_strSFTPUserName, value))
				{
					// Written directly; a later UpdateSelectedCustomer may still overwrite or
					// clear this stored value, and this field is not refreshed when it does.
					ApplicationSettings.SFTPUserName = value;
				}
			}
		}
		public string SFTPPassword
		{
			get => m_strSFTPPassword;
			set
			{
				if (Set(ref m_strSFTPPassword, value))
				{
					ApplicationSettings.SFTPPassword = value;
				}
			}
		}
		public string SFTPSubFolderName
		{
			get => m_strSFTPSubfolderName;
			set
			{
				if (Set(ref m_strSFTPSubfolderName, value))
				{
					ApplicationSettings.SFTPSubfolderName = value;
				}
			}
		}

		public string SMBServerAddress
		{
			get => m_strSMBServerAddress;
			set
			{
				if (Set(ref m_strSMBServerAddress, value))
				{
					ApplicationSettings.SMBServerAddress = value;
				}
			}
		}
		public string SMBUserDomain
		{
			get => m_strSMBUserDomain;
			set
			{
				if (Set(ref m_strSMBUserDomain, value))
				{
					ApplicationSettings.SMBUserDomain = value;
				}
			}
		}
		public string SMBUserName
		{
			get => m_strSMBUserName;
			set
			{
				if (Set(ref m_strSMBUserName, value))
				{
					ApplicationSettings.SMBUserName = value;
				}
			}
		}
		public string SMBPassword
		{
			get => m_strSMBPassword;
			set
			{
				if (Set(ref m_strSMBPassword, value))
				{
					ApplicationSettings.SMBPassword = value;
				}
			}
		}
		public string SMBSubFolderName
		{
			get => m_strSMBSubfolderName;
			set
			{
				if (Set(ref m_strSMBSubfolderName, value))
				{
					ApplicationSettings.SMBSubFolderName = value;
				}
			}
		}

		public List<int> GPSTimeouts
		{
			// A new list is built on every read; the stored defaults (30 here, 50 for accuracy,
			// 350 for picture height) each appear in their list.
			get => new List<int> { 5, 10, 20, 30, 45, 60, 90, 120, 180, 300 };
		}

		public int SelectedGPSTimeout
		{
			get => m_nGPSTimeout;
			set
			{
				if (Set(ref m_nGPSTimeout, value))
				{
					ApplicationSettings.GPSTimeout = value;
				}
			}
		}

		public List<int> GPSAccuracies
		{
			get => new List<int> { 1, 5, 10, 25, 50, 100, 250, 500 };
		}

		public int SelectedGPSDesiredAccuracy
		{
			get => m_nGPSDesiredAccuracy;
			set
			{
				if (Set(ref m_nGPSDesiredAccuracy, value))
				{
					ApplicationSettings.GPSDesiredAccuracy = value;
				}
			}
		}

		public bool ExtendedVisual
		{
			get => m_bExtendedVisual;
			set
			{
				if (Set(ref m_bExtendedVisual, value))
				{
					// ApplicationSettings raises ExtendedVisualChanged itself, so no message is
					// sent from here.
					ApplicationSettings.ExtendedVisual = value;
				}
			}
		}

		public List<int> CommentPictureHeights
		{
			get => new List<int> { 60, 120, 180, 240, 350, 460, 570, 680, 720, 960, 1024 };
		}

		public int SelectedExcelCommentPictureHeight
		{
			get => m_nExcelCommentPictureHeight;
			set
			{
				if (Set(ref m_nExcelCommentPictureHeight, value))
				{
					ApplicationSettings.ExcelCommentPictureHeight = value;
				}
			}
		}

		public bool SFTPFileExchange
		{
			// Read from Customer.Current on each access rather than from m_cSelected;
			// Customer_CustomerChanged raises notifications so bindings read it again.
			get => Customer.Current.FileExchangeProtocol == Customer.FileExchangeProtocols.SFTP;
		}

		public bool SMBFileExchange
		{
			get => Customer.Current.FileExchangeProtocol == Customer.FileExchangeProtocols.SMB;
		}

		/// <summary>
		/// Command to close the settings page
		/// return to master page
		/// </summary>
		public System.Windows.Input.ICommand ClosePage { get; private set; }
		#region Lifecycle

		public SettingsPageViewModel()
		{
			m_cSelected = Customer.Current;
			m_inDimensionsSystemOfUnits = IDName.FindItem(IDName.IDNameTypes.SystemOfUnits, ApplicationSettings.DimensionsSystemOfUnitsID, IDName.FindTypes.Abbreviation);
			m_inStrengthSystemOfUnits = IDName.FindItem(IDName.IDNameTypes.SystemOfUnits, ApplicationSettings.StrengthSystemOfUnitsID, IDName.FindTypes.Abbreviation);
			m_inTagType = IDName.FindItem(IDName.IDNameTypes.TagType, ApplicationSettings.TagTypeID, IDName.FindTypes.Abbreviation);
			m_strPoluxCode = ApplicationSettings.PoluxCode;

			m_strSFTPServerAddress = ApplicationSettings.SFTPServerAddress;
			m_strSFTPServerPort = ApplicationSettings.SFTPServerPort;
			m_strSFTPUserName = ApplicationSettings.SFTPUserName;
			m_strSFTPPassword = ApplicationSettings.SFTPPassword;
			m_strSFTPSubfolderName = ApplicationSettings.SFTPSubfolderName;

			m_strSMBServerAddress = ApplicationSettings.SMBServerAddress;
			m_strSMBUserDomain = ApplicationSettings.SMBUserDomain;
			m_strSMBUserName = ApplicationSettings.SMBUserName;
			m_strSMBPassword = ApplicationSettings.SMBPassword;
			m_strSMBSubfolderName = ApplicationSettings.SMBSubFolderName;

			m_nGPSTimeout = ApplicationSettings.GPSTimeout;
			m_nGPSDesiredAccuracy = ApplicationSettings.GPSDesiredAccuracy;
			m_bExtendedVisual = ApplicationSettings.ExtendedVisual;
			m_nExcelCommentPictureHeight = ApplicationSettings.ExcelCommentPictureHeight;
			
			// A static event, so the handler is attached once for each instance constructed.
			Customer.CustomerChanged += Customer_CustomerChanged;

			ClosePage = new RelayCommand
			(
				() =>
				{
					// The modal dismissal is requested first, then SettingsPageClosed is sent so
					// receivers can react to the page closing.
					App.Locator.NavigationServiceWithModal.ModalDismiss();

					MessengerInstance.Send<NotificationMessage>(new NotificationMessage(this, NotificationMessages.SettingsPageClosed));
				}
			);
		}

		private void Customer_CustomerChanged(object sender, EventArgs e)
		{
			// Refreshes the cached customer and notifies it and both file-exchange flags, whose
			// values depend on the new customer's protocol.
			m_cSelected = Customer.Current;
			RaisePropertyChanged("SelectedCustomer");
			RaisePropertyChanged("SFTPFileExchange");
			RaisePropertyChanged("SMBFileExchange");
		}
		#endregion
	}
}
