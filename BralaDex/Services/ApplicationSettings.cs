/*
 * Wraps the platform settings store from Plugin.Settings in typed static properties, so every read
 * and write goes through CrossSettings.Current under a fixed key. The store is given plain values,
 * so nullable settings are written as marker values and turned back into null on read; each
 * property pairs a GetXValue writer with the matching GetXOrNullValue reader from the support
 * functions at the end. Polux calibration gain, offset, code and voucher counters are stored per
 * device under keys built from the serial number. Selecting a customer copies its SFTP credentials
 * into the SFTP settings, and a local customers spreadsheet can be located, checked and deleted.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using BralaDex.Models;
using Plugin.Settings;
using Plugin.Settings.Abstractions;

namespace BralaDex.Services
{
	/// <summary>
	/// Class to manage access to application settings
	/// </summary>
	public static class ApplicationSettings
	{
		private const string CUSTOMER_SETTINGS_FILE_NAME = "Customers.xlsx";
		// Constants to manage null values
		private const int INT_NO_VALUE = Int32.MinValue;
		/// <summary>
		/// Stored in place of null or empty strings; a setting whose actual text equals this marker
		/// also reads back as null.
		/// </summary>
		private const string STRING_NO_VALUE = "_X_NoValue_X_";

		/// <summary>
		/// Resolved on each access, so all properties share whatever store CrossSettings provides
		/// at that moment.
		/// </summary>
		private static ISettings AppSettings
		{
			get => CrossSettings.Current;
		}

		#region Settings properties

		public static string SelectedDeviceID
		{
			// The default passed in is the marker, so an absent key and a stored null both come
			// back as null. Setting "" also stores the marker, so an empty string never
			// round-trips and reads back as null.
			get => GetStringOrNullValue(AppSettings.GetValueOrDefault("SelectedDeviceID", STRING_NO_VALUE));
			set => AppSettings.AddOrUpdateValue("SelectedDeviceID", GetStringValue(value));
		}
		public static int? InspectorID
		{
			get => GetIntOrNullValue(AppSettings.GetValueOrDefault("InspectorID", INT_NO_VALUE));
			set => AppSettings.AddOrUpdateValue("InspectorID", GetIntValue(value));
		}
		public static string RainID
		{
			get => GetStringOrNullValue(AppSettings.GetValueOrDefault("RainID", STRING_NO_VALUE));
			set => AppSettings.AddOrUpdateValue("RainID", GetStringValue(value));
		}
		public static double? Temperature
		{
			// Doubles use NaN as the marker: null is written as NaN, and a stored NaN or an absent
			// key reads back as null.
			get => GetDoubleOrNullValue(AppSettings.GetValueOrDefault("Temperature", double.NaN));
			set => AppSettings.AddOrUpdateValue("Temperature", GetDoubleValue(value));
		}
		public static double? PoleLength
		{
			get => GetDoubleOrNullValue(AppSettings.GetValueOrDefault("PoleLength", double.NaN));
			set => AppSettings.AddOrUpdateValue("PoleLength", GetDoubleValue(value));
		}
		public static double? Circumference
		{
			get => GetDoubleOrNullValue(AppSettings.GetValueOrDefault("Circumference", double.NaN));
			set => AppSettings.AddOrUpdateValue("Circumference", GetDoubleValue(value));
		}
		public static string StructuralTypeID
		{
			get => GetStringOrNullValue(AppSettings.GetValueOrDefault("StructuralTypeID", STRING_NO_VALUE));
			set => AppSettings.AddOrUpdateValue("StructuralTypeID", GetStringValue(value));
		}
		public static string SpeciesID
		{
			get => GetStringOrNullValue(AppSettings.GetValueOrDefault("SpeciesID", STRING_NO_VALUE));
			set => AppSettings.AddOrUpdateValue("SpeciesID", GetStringValue(value));
		}
		public static string ImpregnationID
		{
			get => GetStringOrNullValue(AppSettings.GetValueOrDefault("ImpregnationID", STRING_NO_VALUE));
			set => AppSettings.AddOrUpdateValue("ImpregnationID", GetStringValue(value));
		}
		public static int? ImpregnationYear
		{
			get => GetIntOrNullValue(AppSettings.GetValueOrDefault("ImpregnationYear", INT_NO_VALUE));
			set => AppSettings.AddOrUpdateValue("ImpregnationYear", GetIntValue(value));
		}
		public static int? SelectedZoneID
		{
			get => GetIntOrNullValue(AppSettings.GetValueOrDefault("SelectedZoneID", INT_NO_VALUE));
			set => AppSettings.AddOrUpdateValue("SelectedZoneID", GetIntValue(value));
		}
		public static int? SelectedLineID
		{
			get => GetIntOrNullValue(AppSettings.GetValueOrDefault("SelectedLineID", INT_NO_VALUE));
			set => AppSettings.AddOrUpdateValue("SelectedLineID", GetIntValue(value));
		}
		public static int? SelectedInspectionID
		{
			get => GetIntOrNullValue(AppSettings.GetValueOrDefault("SelectedInspectionID", INT_NO_VALUE));
			set => AppSettings.AddOrUpdateValue("SelectedInspectionID", GetIntValue(value));
		}
		public static string SelectedCustomerID
		{
			// SelectedCustomerID should not be publicly set, but set with UpdateSelectedCustomer function
			get => GetStringOrNullValue(AppSettings.GetValueOrDefault("SelectedCustomerID", STRING_NO_VALUE));
			private set => AppSettings.AddOrUpdateValue("SelectedCustomerID", GetStringValue(value));
		}

		public static string DimensionsSystemOfUnitsID
		{
			// When nothing is stored this yields the metric abbreviation rather than null.
			get => GetStringOrNullValue(AppSettings.GetValueOrDefault("DimensionsSystemOfUnitsID", IDName.GetEnumAbbreviation(SystemsOfUnits.Metric)));
			set => AppSettings.AddOrUpdateValue("DimensionsSystemOfUnitsID", GetStringValue(value));
		}

		public static string StrengthSystemOfUnitsID
		{
			get
			{
				// An absent key reads as empty here, so the strength units follow
				// DimensionsSystemOfUnitsID until set. A stored null is kept as the string marker,
				// which is not empty, so it falls through and returns null instead of the
				// dimensions fallback.
				if (String.IsNullOrEmpty(AppSettings.GetValueOrDefault("StrengthSystemOfUnitsID", String.Empty)))
				{
					return DimensionsSystemOfUnitsID;
				}
				return GetStringOrNullValue(AppSettings.GetValueOrDefault("StrengthSystemOfUnitsID", IDName.GetEnumAbbreviation(SystemsOfUnits.Metric)));
			}
			set => AppSettings.AddOrUpdateValue("StrengthSystemOfUnitsID", GetStringValue(value));
		}

		public static string TagTypeID
		{
			get => GetStringOrNullValue(AppSettings.GetValueOrDefault("TagTypeID", IDName.GetEnumAbbreviation(TagTypes.Numeric)));
			set => AppSettings.AddOrUpdateValue("TagTypeID", GetStringValue(value));
		}
		internal static TagTypes TagType
		{
			// Looks up the IDName item by the stored abbreviation on every read and converts it to
			// the TagTypes enumerator.
			get => IDName.FindItem(IDName.IDNameTypes.TagType, TagTypeID, IDName.FindTypes.Abbreviation).GetEnumeratorValue<TagTypes>();
		}

		internal const string DEFAULT_POLUX_CODE = "ABCDEF";
		public static string PoluxCode
		{
			get => GetStringOrNullValue(AppSettings.GetValueOrDefault("PoluxCode", DEFAULT_POLUX_CODE));
			set => AppSettings.AddOrUpdateValue("PoluxCode", GetStringValue(value));
		}
		public static bool IsPoluxCodeDefault
		{
			// True both while no code has been stored and when the stored code equals the default.
			get => DEFAULT_POLUX_CODE.Equals(PoluxCode);
		}

		public static string SFTPServerAddress
		{
			get => GetStringOrNullValue(AppSettings.GetValueOrDefault("SFTPServerAddress", "sftp-server.example"));
			set => AppSettings.AddOrUpdateValue("SFTPServerAddress", GetStringValue(value));
		}
		public static string SFTPServerPort
		{
			get => GetStringOrNullValue(AppSettings.GetValueOrDefault("SFTPServerPort", "22"));
			set => AppSettings.AddOrUpdateValue("SFTPServerPort", GetStringValue(value));
		}
		public static string SFTPUserName
		{
			get => GetStringOrNullValue(AppSettings.GetValueOrDefault("SFTPUserName", STRING_NO_VALUE));
			set => AppSettings.AddOrUpdateValue("SFTPUserName", GetStringValue(value));
		}
		public static string SFTPPassword
		{
			get => GetStringOrNullValue(AppSettings.GetValueOrDefault("SFTPPassword", STRING_NO_VALUE));
			set => AppSettings.AddOrUpdateValue("SFTPPassword", GetStringValue(value));
		}
		public static string SFTPSubfolderName
		{
			get => GetStringOrNullValue(AppSettings.GetValueOrDefault("SFTPSubfolderName", STRING_NO_VALUE));
			set => AppSettings.AddOrUpdateValue("SFTPSubfolderName", GetStringValue(value));
		}

		public static string SMBServerAddress
		{
			get => GetStringOrNullValue(AppSettings.GetValueOrDefault("SMBServerAddress", STRING_NO_VALUE));
			set => AppSettings.AddOrUpdateValue("SMBServerAddress", GetStringValue(value));
		}
		public static string SMBUserDomain
		{
			get => GetStringOrNullValue(AppSettings.GetValueOrDefault("SMBUserDomain", STRING_NO_VALUE));
			set => AppSettings.AddOrUpdateValue("SMBUserDomain", GetStringValue(value));
		}
		public static string SMBUserName
		{
			get => GetStringOrNullValue(AppSettings.GetValueOrDefault("SMBUserName", STRING_NO_VALUE));
			set => AppSettings.AddOrUpdateValue("SMBUserName", GetStringValue(value));
		}
		public static string SMBPassword
		{
			get => GetStringOrNullValue(AppSettings.GetValueOrDefault("SMBPassword", STRING_NO_VALUE));
			set => AppSettings.AddOrUpdateValue("SMBPassword", GetStringValue(value));
		}
		public static string SMBSubFolderName
		{
			get => GetStringOrNullValue(AppSettings.GetValueOrDefault("SMBSubFolderName", STRING_NO_VALUE));
			set => AppSettings.AddOrUpdateValue("SMBSubFolderName", GetStringValue(value));
		}

		public static string CustomersFileURL
		{
			get => GetStringOrNullValue(AppSettings.GetValueOrDefault("CustomersFileURL", "https://www.belmenia-files.example/Software/BralaDex/Customers.xlsx"));
			set => AppSettings.AddOrUpdateValue("CustomersFileURL", GetStringValue(value));
		}
		public static string BackupServerAddress
		{
			// The backup server is reached on the default SFTP port.
			get => GetStringOrNullValue(AppSettings.GetValueOrDefault("BackupServerAddress", "inspections.backup-server.example"));
			set => AppSettings.AddOrUpdateValue("BackupServerAddress", GetStringValue(value));
		}

		public static int GPSTimeout
		{
			// Plain ints without the null mapping, so GetValueOrDefault's default is returned
			// directly when nothing is stored.
			get => AppSettings.GetValueOrDefault("GPSTimeout", 30);
			set => AppSettings.AddOrUpdateValue("GPSTimeout", value);
		}
		public static int GPSDesiredAccuracy
		{
			get => AppSettings.GetValueOrDefault("GPSDesiredAccuracy", 50);
			set => AppSettings.AddOrUpdateValue("GPSDesiredAccuracy", value);
		}

		public static event EventHandler ExtendedVisualChanged;
		public static bool ExtendedVisual
		{
			get => AppSettings.GetValueOrDefault("ExtendedVisual", false);
			set
			{
				// Writing the current value again neither touches the store nor raises the event.
				if (ExtendedVisual == value)
				{
					return;
				}

				AppSettings.AddOrUpdateValue("ExtendedVisual", value);
				// The event is static, so the sender is null; handlers read ExtendedVisual to get
				// the new value, which is already stored at this point.
				ExtendedVisualChanged?.Invoke(null, EventArgs.Empty);
			}
		}

		public static int ExcelCommentPictureHeight
		{
			get => AppSettings.GetValueOrDefault("ExcelCommentPictureHeight", 350);
			set => AppSettings.AddOrUpdateValue("ExcelCommentPictureHeight", value);
		}
		#endregion
		#region Functions to reset settings values

		public static string CustomersFilePath
		{
			// Customers.xlsx inside the platform's local application data folder.
			get => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), CUSTOMER_SETTINGS_FILE_NAME);
		}

		public static bool CustomersFileExists
		{
			get => File.Exists(CustomersFilePath);
		}

		public static async Task DeleteCustomerSettingsFileAsync()
		{
			// A missing file returns at once without starting a task.
			if (!CustomersFileExists)
			{
				return;
			}

			// The delete runs on the thread pool so the caller's thread is not blocked; an
			// exception from File.Delete surfaces when the returned task is awaited.
			await Task.Run(() =>
					{
					File.Delete(CustomersFilePath);
				}
				);
		}
		#endregion
		#region Specific functions

		public static int? GetVoucherPoluxCounter(string p_strPoluxSerial)
		{
			// Null when no counter is stored under this serial's voucher key, or when
			// Int32.MinValue was stored.
			return GetIntOrNullValue(AppSettings.GetValueOrDefault(GetVoucherKey(p_strPoluxSerial), INT_NO_VALUE));
		}
		public static void SetVoucherPoluxCounter(string p_strPoluxSerial, int? p_nValue)
		{
			AppSettings.AddOrUpdateValue(GetVoucherKey(p_strPoluxSerial), GetIntValue(p_nValue));
		}

		public static void UpdateSelectedCustomer(Customer p_cSelected)
		{
			// Deselecting clears the stored SFTP user name and password only when they still equal
			// the previous customer's, so credentials that differ from that customer's are kept.
			if (p_cSelected == null)
			{
				// This lookup needs the ID that is cleared further down, so it must run before
				// that.
				Customer cPrevious = Customer.GetItem(SelectedCustomerID);
				if (cPrevious != null)
				{
					if (cPrevious.SFTPUserName != null && cPrevious.SFTPUserName.Equals(SFTPUserName))
					{
						SFTPUserName = null;
					}
					if (cPrevious.SFTPPassword != null && cPrevious.SFTPPassword.Equals(SFTPPassword))
					{
						SFTPPassword = null;
					}
				}

				SelectedCustomerID = null;
				return;
			}
			SelectedCustomerID = p_cSelected.ID;

			// Empty credentials on the new customer leave the current SFTP settings unchanged
			// instead of clearing them.
			if (!String.IsNullOrEmpty(p_cSelected.SFTPUserName))
			{
				SFTPUserName = p_cSelected.SFTPUserName;
			}
			if (!String.IsNullOrEmpty(p_cSelected.SFTPPassword))
			{
				SFTPPassword = p_cSelected.SFTPPassword;
			}
		}

		public static void SavePoluxCalibrationGain(string p_strSerialNumber, double p_dGain)
		{
			AppSettings.AddOrUpdateValue(GetSettingKey(p_strSerialNumber, PoluxSettingTypes.Gain), p_dGain);
		}
		public static void SavePoluxCalibrationOffset(string p_strSerialNumber, double p_dOffset)
		{
			AppSettings.AddOrUpdateValue(GetSettingKey(p_strSerialNumber, PoluxSettingTypes.Offset), p_dOffset);
		}
		public static void SavePoluxCode(string p_strSerialNumber, string p_strCode)
		{
			AppSettings.AddOrUpdateValue(GetSettingKey(p_strSerialNumber, PoluxSettingTypes.Code), p_strCode);
		}


		public static double? GetPoluxCalibrationGain(string p_strSerialNumber)
		{
			// For this one serial number a fixed constant is returned and any stored gain is
			// ignored; GetPoluxCalibrationOffset does the same for the offset.
			if (p_strSerialNumber.Equals("PX05-02-0043"))
			{
				return -8.29131;
			}

			// Null when no gain was saved for this serial.
			return GetDoubleOrNullValue(AppSettings.GetValueOrDefault(GetSettingKey(p_strSerialNumber, PoluxSettingTypes.Gain), double.NaN));
		}
		public static double? GetPoluxCalibrationOffset(string p_strSerialNumber)
		{
			if (p_strSerialNumber.Equals("PX05-02-0043"))
			{
				return 468.32767;
			}

			return GetDoubleOrNullValue(AppSettings.GetValueOrDefault(GetSettingKey(p_strSerialNumber, PoluxSettingTypes.Offset), double.NaN));
		}
		public static string GetPoluxCode(string p_strSerialNumber)
		{
			// Falls back to the default code when none was saved for this serial; an empty stored
			// code becomes the marker text.
			return GetStringValue(AppSettings.GetValueOrDefault(GetSettingKey(p_strSerialNumber, PoluxSettingTypes.Code), DEFAULT_POLUX_CODE));
		}

		private static string GetSettingKey(string p_strPoluxSerialNumber, PoluxSettingTypes p_pstType)
		{
			// The enum name is appended, e.g. serial "S1" with Gain gives the key "S1-Gain".
			return $"{p_strPoluxSerialNumber}-{p_pstType}";
		}

		private static string GetVoucherKey(string p_strPoluxSerial)
		{
			// Example: "px-05" is upper-cased to "PX-05", the dash becomes an underscore, and the
			// key is "VoucherPX_05Counter".
			StringBuilder sbKey = new StringBuilder("Voucher");
			string strPoluxSerial = p_strPoluxSerial.ToUpper();
			for (int i = 0; i < strPoluxSerial.Length; i++)
			{
				char cSerial = strPoluxSerial[i];
				// Only ASCII digits and letters pass; any other character, including spaces or
				// accented letters, becomes an underscore, so serials that differ only in such
				// characters share one key.
				if ("0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ".Contains(cSerial.ToString()))
				{
					sbKey.Append(cSerial);
				}
				else
				{
					sbKey.Append("_");
				}
			}
			sbKey.Append("Counter");

			return sbKey.ToString();
		}
		#endregion

		private enum PoluxSettingTypes
		{
			Gain,
			Offset,
			Code
		}

		#region Support functions

		/// <summary>
		/// Read side of the mapping: the marker becomes null, any other text is returned unchanged.
		/// </summary>
		private static string GetStringOrNullValue(string p_strValue)
		{
			if (p_strValue == STRING_NO_VALUE)
			{
				return null;
			}
			return p_strValue;
		}
		/// <summary>
		/// Write side: null and empty strings both become the marker.
		/// </summary>
		private static string GetStringValue(string p_strValue)
		{
			if (String.IsNullOrEmpty(p_strValue))
			{
				return STRING_NO_VALUE;
			}
			return p_strValue;
		}

		private static int? GetIntOrNullValue(int p_nValue)
		{
			if (p_nValue == INT_NO_VALUE)
			{
				return null;
			}
			return p_nValue;
		}
		private static int GetIntValue(int? p_nValue)
		{
			if (!p_nValue.HasValue)
			{
				return INT_NO_VALUE;
			}
			return p_nValue.Value;
		}

		private static double? GetDoubleOrNullValue(double p_dValue)
		{
			if (Double.IsNaN(p_dValue))
			{
				return null;
			}
			return p_dValue;
		}
		private static double GetDoubleValue(double? p_dValue)
		{
			if (!p_dValue.HasValue)
			{
				return Double.NaN;
			}
			return p_dValue.Value;
		}
		#endregion
	}
}
