using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using EncryptDecrypt;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace WELRINEX.SoftwareLock
{
    /// <summary>
    /// Used to lock or unlock software using digit or upper char<br/>
    /// Note : All properties with <see cref="EditorBrowsableAttribute"/>.IsDefaultValue = true are for binging usage so should not be used directly.
    /// </summary>
    public class CopyProtection : INotifyPropertyChanged
    {
        #region Const private fields

        /// <summary>5AHRKXERQ3</summary>
        private const string m_strDefaultCode = "5AHRKXERQ3";
        private const string m_strAllowedChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        private const string m_strRootIDPassword = "VYXKHObZ5xix9QkS";
        private const string m_strUnlockPassword = "KRm19tnwiCVueFgb";
        /// <summary>MBSJLHWRQF</summary>
        private const string m_strDemoCode = "MBSJLHWRQF";

        #endregion

        #region Private fields

        private bool m_bIsInitialized;
        private string m_strPackageName;
        private string m_strPackageVersion;
        private string m_strDeviceID;
        private string m_strUnlockCode;

        private ActivationStatus m_cprStatus;
        private string m_strActivationCode;
        private string m_strActivationDeviceID;
        private string m_strActivationOption;
        private bool m_bIsActivationOptionMandatory;
        private DateTime? m_dtActivationDeadline;
        private string m_strActivationFailedDescription;

        private bool m_bIsDeviceIDCopiedToClipboardVisible;

        private Dictionary<string, string> m_ardOptionDescriptions;

        private volatile int m_nGlobalCounter;

        #endregion

        #region Public properties

        /// <summary>
        /// Get a singleton for THIS instance. Returns an instance of the <see cref="CopyProtection"/> class.
        /// </summary>
        public static CopyProtection Current { get; private set; }

        /// <summary>Get the package name of the application.</summary>
        public string PackageName
        {
            get { return m_strPackageName; }
            private set { SetPropertyValue(ref m_strPackageName, value); }
        }
        /// <summary>Get the package version of the application.</summary>
        public string PackageVersion
        {
            get { return m_strPackageVersion; }
            private set { SetPropertyValue(ref m_strPackageVersion, value); }
        }
        /// <summary>Get the device identifier the activation code must match.</summary>
        public string DeviceID
        {
            get { return m_strDeviceID; }
            private set { SetPropertyValue(ref m_strDeviceID, value); }
        }
        /// <summary>Get a value indicating if an activation code is defined.</summary>
        public bool IsActivationDefined
        {
            get { return !string.IsNullOrEmpty(ActivationCode); }
        }
        /// <summary>Get the current activation code.</summary>
        public string ActivationCode
        {
            get { return m_strActivationCode; }
            private set
            {
                if(SetPropertyValue(ref m_strActivationCode, value))
                {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsActivationDefined)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsDemoCode)));
                }
            }
        }
        /// <summary>Get a value indicating if the activation code is the demo code.</summary>
        public bool IsDemoCode
        {
            get { return GetIsDemoCode(ActivationCode); }
        }
        /// <summary>Get the version of this library.</summary>
        public Version LibraryVersion
        {
            get { return typeof(CopyProtection).GetTypeInfo().Assembly.GetName().Version; }
        }
        /// <summary>Get the activation status.</summary>
        public ActivationStatus ActivationStatus
        {
            get { return m_cprStatus; }
            private set
            {
                if(SetPropertyValue(ref m_cprStatus, value))
                {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsActivationPending)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsActivationSucceed)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsActivationFailed)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ActivationFailedDescription)));
                }
            }
        }
        /// <summary>
        /// Get the activation Option. This property can be null.
        /// </summary>
        public string ActivationOption
        {
            get { return m_strActivationOption; }
            set
            {
                if (SetPropertyValue(ref m_strActivationOption, value))
                {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ActivationHasOption)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ActivationOptionDescription)));
                }
            }
        }
        /// <summary>
        /// Get or set if the option must be defined to allow activation.
        /// </summary>
        public bool IsActivationOptionMandatory
        {
            get { return m_bIsActivationOptionMandatory; }
            set { SetPropertyValue(ref m_bIsActivationOptionMandatory, value); }
        }
        /// <summary>
        /// Add an option and its corresponding description. The option and description are arbitrary strings.
        /// </summary>
        public void AddOrUpdateOptionDescription(string p_strOption, string p_strDescription)
        {
            if (m_ardOptionDescriptions == null) m_ardOptionDescriptions = new Dictionary<string, string>();

            if (m_ardOptionDescriptions.ContainsKey(p_strOption))
            {
                m_ardOptionDescriptions[p_strOption] = p_strDescription;
                return;
            }

            m_ardOptionDescriptions.Add(p_strOption, p_strDescription);
        }
        /// <summary>
        /// Get the activation description option
        /// </summary>
        public string ActivationOptionDescription
        {
            get
            {
                if (ActivationHasOption == false) return null;

                if (m_ardOptionDescriptions == null) return ActivationOption;
                if (m_ardOptionDescriptions.ContainsKey(ActivationOption) == false) return ActivationOption;

                string l_strDecription = null;
                if (m_ardOptionDescriptions.TryGetValue(ActivationOption, out l_strDecription)) return l_strDecription;
                return ActivationOption;            // we should never reach this
            }
        }
        /// <summary>
        /// Get the activation deadline. This property can be null.
        /// </summary>
        public DateTime? ActivationDeadline
        {
            get { return m_dtActivationDeadline; }
            set
            {
                if(SetPropertyValue(ref m_dtActivationDeadline, value))
                {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ActivationHasDeadline)));
                }
            }
        }
        /// <summary>Get a value indicating if activation is succeed.</summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool IsActivationSucceed
        {
            get { return ActivationStatus == ActivationStatus.Succeed; }
        }
        /// <summary>Get a value indicating if activation is failed.</summary>
        public bool IsActivationFailed
        {
            get { return !IsActivationSucceed && !IsActivationPending; }
        }
        /// <summary>Get a value indicating if activation is pending.</summary>
        public bool IsActivationPending
        {
            get { return ActivationStatus == ActivationStatus.Pending; }
        }
        /// <summary>Get the reason of the activation failure.</summary>
        public string ActivationFailedDescription
        {
            get { return m_strActivationFailedDescription; }
            private set { SetPropertyValue(ref m_strActivationFailedDescription, value); }
        }
        /// <summary>Get a value indicating if the activation has an option.</summary>
        public bool ActivationHasOption
        {
            get { return !string.IsNullOrEmpty(ActivationOption); }
        }
        /// <summary>Get a value indicating if the activation has a deadline.</summary>
        public bool ActivationHasDeadline
        {
            get { return ActivationDeadline.HasValue; }
        }
        /// <summary>Command copying the device ID to the clipboard.</summary>
        public Command CopyDeviceIDToClipboard { get; private set; }
        /// <summary>Get a value indicating if the device ID has just been copied to the clipboard.</summary>
        public bool IsDeviceIDCopiedToClipboardVisible
        {
            get { return m_bIsDeviceIDCopiedToClipboardVisible; }
            private set { SetPropertyValue(ref m_bIsDeviceIDCopiedToClipboardVisible, value); }
        }

        #endregion

        #region Private properties
        
        /// <summary>
        /// Get the file path to save the activation code.
        /// </summary>
        private string ActivationCodeFilePath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ActivationCode.txt");
            }
        }

        #endregion

        #region PropertyChanged event

        /// <inheritdoc />
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Constructor

        static CopyProtection()
        {
            Current = new CopyProtection();
        }

        public CopyProtection()
        {
            ActivationFailedDescription = Properties.Resources.ActivationNotLoaded;
            CopyDeviceIDToClipboard = new Command(async () =>
            {
                await Clipboard.SetTextAsync(DeviceID);
                IsDeviceIDCopiedToClipboardVisible = true;
                Device.StartTimer(TimeSpan.FromMilliseconds(3000), () =>
                {
                    IsDeviceIDCopiedToClipboardVisible = false;
                    return false;
                });
            });
        }

        #endregion

        #region Public methods
        
        /// <summary>
        /// Check if activation is succeed.
        /// </summary>
        /// <returns>true if activation is succeed</returns>
        public async Task<bool> CheckActivationAsync()
        {
            await InitializeAsync();
            return ActivationStatus == ActivationStatus.Succeed;
        }
        /// <summary>
        /// Open the Activation page.
        /// </summary>
        public async Task ShowActivationPageAsync(INavigation p_inContext, Action<object, EventArgs> p_aOnClosed = null)
        {
            await InitializeAsync();

            var l_pagActivationCode = new EditActivationCodePage();
            if (p_aOnClosed != null) l_pagActivationCode.OnClosed += new EventHandler(p_aOnClosed);
            await p_inContext.PushModalAsync(l_pagActivationCode);
        }
        /// <summary>
        /// Check if the provided option is contained in the activation option.
        /// </summary>
        public bool ActivationOptionContains(Enum p_eOption)
        {
            if (m_bIsInitialized == false) throw new InvalidOperationException("CheckActivation must be called once before to call ActivationOptionContains");
            if (string.IsNullOrEmpty(ActivationOption)) return false;

            try
            {
                int l_nActivationOption = int.Parse(ActivationOption, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                int l_nAskedOption = Convert.ToInt32(p_eOption);

                return ((l_nActivationOption & l_nAskedOption) == l_nAskedOption);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Clear all options and their corresponding descriptions.
        /// </summary>
        public void ClearOptionDescriptions()
        {
            if (m_ardOptionDescriptions != null) m_ardOptionDescriptions.Clear();
        }
        
        /// <summary>
        /// Auto set the activation code based DeviceID, Option and Deadline.<br/>
        /// Note : This method is useful for test purpose. Must not be used in a deployed application.
        /// </summary>
        /// <returns>true if activation is succeed</returns>
        public async Task<bool> AutoSetActivationCodeAsync(string p_strOption = null, DateTime? p_dtDeadline = null)
        {
            await InitializeAsync();

            var l_strResult = NonExtendedASCIIEncryptDecrypt.EncryptOnlyDigitAndUpperString(DeviceID);
            var l_strData = new StringBuilder();

            if (p_dtDeadline.HasValue)
            {
                var l_dtOrigin = new DateTime(2014, 12, 31);
                var l_nDaysSinceOrigin = (int)(p_dtDeadline.Value.Date - l_dtOrigin.Date).TotalDays;
                l_strData.Append(string.Format(CultureInfo.InvariantCulture, "{0:0000}", l_nDaysSinceOrigin));
            }
            if (string.IsNullOrEmpty(p_strOption) == false)
            {
                l_strData.Append(p_strOption);
            }

            // insert data
            if (l_strData.Length > 0)
            {
                var l_strIntermediateValue = new StringBuilder(l_strResult);
                for (int i = 0; i < l_strData.Length; i++)
                {
                    int l_nInsertablePosition = 0;

                    if (i % 2 == 0) l_nInsertablePosition = i;
                    else l_nInsertablePosition = l_strIntermediateValue.Length - i + 1;

                    l_strIntermediateValue.Insert(l_nInsertablePosition, l_strData[i]);
                }
                l_strResult = NonExtendedASCIIEncryptDecrypt.EncryptOnlyDigitAndUpperString(l_strIntermediateValue.ToString());
            }

            return await TrySetActivationCodeAsync(l_strResult);
        }

        #endregion

        #region Internal methods

        /// <summary>
        /// Check the provided code and save it if succeed.
        /// </summary>
        /// <returns>true if activation is valid</returns>
        internal async Task<bool> TrySetActivationCodeAsync(string p_strActivationCode, int? p_nDelay = null)
        {
            // manage deamon sequence if activation code is changed during Delay ms
            int l_nLocalCounter = 0;
            lock (this)
            {
                m_nGlobalCounter++;
                l_nLocalCounter = m_nGlobalCounter;
            }

            // check activation code
            // Option and deadline are optionnal
            //	 No option nor deadline	: length = 10	->	Normal key
            //	 No option, but deadline : length = 14	-> Normal key and specific deadline
            //	 Option and deadline : length = 16	-> Normal key and specific deadline and specific option

            // IsOptionMandatory
            //	 No option nor deadline	: length = 10	->	BAD KEY because option is mandatory
            //	 No option, but deadline : length = 14	-> BAD KEY because option is mandatory
            //	 Option and deadline : length = 16	-> Normal key with option
            
            bool l_bIsValidLength = false;
            switch (p_strActivationCode.Length)
            {
                case 10:        // No option nor deadline
                case 14:        // No option, but deadline
                    l_bIsValidLength = (IsActivationOptionMandatory == false);  // No option is valid only if option is not mandatory
                    break;

                case 12:        // No deadline, but option
                case 16:        // Deadline and option
                    l_bIsValidLength = true;        // Valid activation key format
                    break;
            }

            if (l_bIsValidLength == false && GetIsDemoCode(p_strActivationCode) == false)
            {
                ActivationStatus = ActivationStatus.InvalidCode;
                ActivationFailedDescription = Properties.Resources.ActivationCodeInvalidLength;
                return false;
            }

            foreach (var c in p_strActivationCode)
            {
                if (m_strAllowedChars.Contains(c) == false)
                {
                    ActivationStatus = ActivationStatus.InvalidFormat;
                    ActivationFailedDescription = Properties.Resources.ActivationCodeInvalidFormat;
                    return false;
                }
            }

            if (p_nDelay.HasValue)
            {
                // Activation is pending
                ActivationStatus = ActivationStatus.Pending;

                // wait a little before
                await Task.Delay(p_nDelay.Value);
            }

            // verify that no call to TrySetActivationCodeAsync have been done since this call
            if (l_nLocalCounter != m_nGlobalCounter) return false;

            // save activation information
            ActivationCode = p_strActivationCode;

            // parse output
            ParseActivationCodeAndOption();

            // verify we the activation code is compliant to the device ID
            UpdateProtectionStatus();

            if (ActivationStatus == ActivationStatus.Succeed && IsDemoCode == false)
            {
                // Write the code to file
                using (var l_swActivationCode = new StreamWriter(ActivationCodeFilePath))
                {
                    l_swActivationCode.WriteLine(p_strActivationCode);
                }
            }

            return true;
        }

        internal async Task InitializeAsync()
        {
            // if already initialized, return
            if (m_bIsInitialized == true)
            {
                return;
            }
            m_bIsInitialized = true;

            // initialize
            if (DeviceID == null)
            {
                var l_idsInstance = DependencyService.Get<IPlatformSpecific>();
                PackageName = l_idsInstance.GetPackageName();
                PackageVersion = l_idsInstance.GetPackageVersion();
                var l_strNarrowedUniqueID = NarrowString(PackageName, m_strRootIDPassword);
                var l_strEncryptedKey = l_idsInstance.GetDeviceID();
                var l_strEncryptedKey2 = l_idsInstance.EncryptString(l_strEncryptedKey, l_strNarrowedUniqueID);
                DeviceID = NarrowString(l_strEncryptedKey2, m_strDefaultCode);

                m_strUnlockCode = NonExtendedASCIIEncryptDecrypt.EncryptOnlyDigitAndUpperString(DeviceID);
            }

            // extract activation code
            await LoadActivationCodeAsync();

            // verify if the activation is still valid
            UpdateProtectionStatus();
        }
        
        #endregion

        #region Private methods
        
        /// <summary>
        /// Get a value indicating if the provided code compliant the demo code.
        /// </summary>
        private bool GetIsDemoCode(string p_strCode)
        {
            if (string.IsNullOrEmpty(p_strCode)) return false;
            return p_strCode.Equals(NonExtendedASCIIEncryptDecrypt.EncryptOnlyDigitAndUpperString(m_strDemoCode));
        }
        /// <summary>
        /// Update the activation and the protection status.
        /// </summary>
        private void UpdateProtectionStatus()
        {
            // code status
            if (IsDemoCode)
            {
                ActivationStatus = ActivationStatus.Succeed;
                return;
            }
            else if (IsActivationDefined)
            {
                if (DeviceID.CompareTo(m_strActivationDeviceID) == 0) ActivationStatus = ActivationStatus.Succeed;
                else
                {
                    ActivationFailedDescription = Properties.Resources.ActivationCodeInvalid;
                    ActivationStatus = ActivationStatus.InvalidCode;
                }
            }
            else
            {
                ActivationStatus = ActivationStatus.NoCode;
            }

            // test if we are not reaching the deadline
            if(ActivationStatus == ActivationStatus.Succeed)
            {
                if(ActivationDeadline.HasValue)
                {
                    if (ActivationDeadline.Value.AddDays(1.0) < DateTime.Today)
                    {
                        ActivationFailedDescription = Properties.Resources.DeadlineReached;
                        ActivationStatus = ActivationStatus.DeadlineReached;
                    }
                }
            }
        }

        /// <summary>
        /// Ensure that the resulted string length will be the length of the default code.
        /// Avoid p_strValue to be larger than the DefaultCode.
        /// </summary>
        private static string NarrowString(string p_strValue, string p_strDefaultCode)
        {
            if (p_strValue.Length == p_strDefaultCode.Length) return p_strValue;

            var l_strResult = new StringBuilder();

            if (p_strValue.Length < p_strDefaultCode.Length)
            {
                // lengh inferior to default code, increase it
                return IncreaseLengthToDesired(p_strValue, p_strDefaultCode);
            }

            // lengh superior to default code, reduce it
            var l_strValue = p_strValue.ToUpper();
            char l_chNextChar = '\0';
            for (int i = 0; i < l_strValue.Length; i++)
            {
                if (l_strResult.Length == p_strDefaultCode.Length) break;

                if (i % 2 == 0) l_chNextChar = l_strValue[i];
                else l_chNextChar = l_strValue[l_strValue.Length - i];

                if (m_strAllowedChars.Contains(l_chNextChar)) l_strResult.Append(l_chNextChar);
            }
            if (l_strResult.Length == p_strDefaultCode.Length) return l_strResult.ToString();

            return IncreaseLengthToDesired(l_strResult.ToString(), p_strDefaultCode);
        }
        private async Task LoadActivationCodeAsync()
        {
            ActivationCode = null;
            ActivationDeadline = null;
            ActivationOption = null;

            if (File.Exists(ActivationCodeFilePath) == false)
            {
                ActivationFailedDescription = Properties.Resources.NoActivationCode;
                return;
            }
            using (var l_srActivationCode = new StreamReader(ActivationCodeFilePath))
            {
                ActivationCode = await l_srActivationCode.ReadLineAsync();
            }

            ParseActivationCodeAndOption();
        }
        private static string IncreaseLengthToDesired(string p_strValue, string p_strDefaultCode)
        {
            return p_strDefaultCode.Substring(0, p_strDefaultCode.Length - p_strValue.Length) + p_strValue;
        }
        private void ParseActivationCodeAndOption()
        {
            var l_strLongActivationCode = NonExtendedASCIIEncryptDecrypt.DecryptOnlyDigitAndUpperString(ActivationCode);

            // build key for decision
            var l_ardDecisionKey = new List<int>();
            for (int i = 0; i < l_strLongActivationCode.Length - m_strDefaultCode.Length; i++)
            {
                if (i % 2 == 0) l_ardDecisionKey.Add(i);
                else l_ardDecisionKey.Add(l_strLongActivationCode.Length - i);
            }

            // extract data
            var l_strActivationCode = new StringBuilder();
            var l_strData = new StringBuilder();
            foreach (var l_nPosition in l_ardDecisionKey)
            {
                l_strData.Append(l_strLongActivationCode[l_nPosition]);
            }
            string l_strOptionOrDaySinceActivationAuthorized = l_strData.ToString();

            for (int i = 0; i < l_strLongActivationCode.Length; i++)
            {
                if (l_ardDecisionKey.Contains(i) == false) l_strActivationCode.Append(l_strLongActivationCode[i]);
            }

            if (l_strOptionOrDaySinceActivationAuthorized.Length > 0)
            {
                m_strActivationDeviceID = NonExtendedASCIIEncryptDecrypt.DecryptOnlyDigitAndUpperString(l_strActivationCode.ToString());
            }
            else
            {
                m_strActivationDeviceID = l_strActivationCode.ToString();
            }

            if(l_strOptionOrDaySinceActivationAuthorized.Length > 2)
            {
                var l_nDayActivationAuthorized = 0;
                try
                {
                    l_nDayActivationAuthorized = Convert.ToInt32(l_strOptionOrDaySinceActivationAuthorized.Substring(0, 4), CultureInfo.InvariantCulture);
                }
                catch
                {
                }

                var l_dtOrigin = new DateTime(2014, 12, 31);
                ActivationDeadline = l_dtOrigin.AddDays(l_nDayActivationAuthorized);
            }
            else
            {
                ActivationDeadline = null;
            }

            if (l_strOptionOrDaySinceActivationAuthorized.Length == 2)
            {
                ActivationOption = l_strOptionOrDaySinceActivationAuthorized;
            }
            else if(l_strOptionOrDaySinceActivationAuthorized.Length == 6)
            {
                ActivationOption = l_strOptionOrDaySinceActivationAuthorized.Substring(4);
            }
            else
            {
                ActivationOption = null;
            }
        }
        /// <summary>
        /// Sets the provided value on the field then raises <see cref="PropertyChanged"/>.
        /// </summary>
        /// <typeparam name="T">Type of the property</typeparam>
        /// <param name="field">Reference to the field</param>
        /// <param name="value">Value to set</param>
        /// <param name="propertyName">Name of the property</param>
        /// <returns>true if the property is changed and <see cref="PropertyChanged"/> was raised.</returns>
        private bool SetPropertyValue<T>(ref T field, T value, [CallerMemberName]string propertyName = null)
        {
            if (value == null ? field != null : !value.Equals(field))
            {
                field = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
                return true;
            }
            return false;
        }

        #endregion
    }
}
