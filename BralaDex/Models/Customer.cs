/*
 * Loads customer profiles from the rows of a spreadsheet into a shared static list and tracks
 * which one is the current customer. LoadCustomersAsync opens the customers file on a worker
 * thread and builds one Customer per row that has a non-empty text ID. It also registers each
 * customer's activation ID and name with the copy-protection component. After a forced reload it
 * reselects the previously current customer by ID, which swaps in the fresh instance and raises
 * CustomerChanged. Lookups by ID, code and activation ID scan the same list, and the per-customer
 * flags are derived from the ID and the calculation-parameter set.
 */
using FlexCel.Core;
using FlexCel.XlsAdapter;
using BralaDex.Services;
using WELRINEX.Polux.Calculation;
using WELRINEX.SoftwareLock;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using BralaDex.Properties;

namespace BralaDex.Models
{
    public class Customer
    {
        /// <summary>
        /// Spreadsheet column numbers, starting at 1 for the first column; Count is one past the
        /// last used column.
        /// </summary>
        private enum ExcelCols
        {
            ID = 1,
            Code = 2,
            Name = 3,
            CalParametersID = 4,
            DefaultPoluxCode = 5,
            SFTPUserName = 6,
            SFTPPassword = 7,
            ActivationID = 8,
            FileExchangeProtocol = 9,
            UseSecurity = 10,

            Count,
        }

        public enum FileExchangeProtocols
        {
            SFTP = 0,
            SMB = 1,

            Count = 2,
        }

        public static event EventHandler CustomerChanged;
        /// <summary>
        /// Lets repeated LoadCustomersAsync calls return at once unless a reload is forced.
        /// </summary>
        private static bool m_bAreCustomersLoaded = false;
        /// <summary>
        /// Filled only by LoadCustomersAsync; Items hands out this same list object, not a copy.
        /// </summary>
        private static List<Customer> m_arcItems = new List<Customer>();
        public static List<Customer> Items { get => m_arcItems; }

        public string ID { get; private set; }
        public string Code { get; private set; }
        public string Name { get; private set; }
        public string DefaultPoluxCode { get; private set; }
        public string SFTPUserName { get; private set; }
        public string SFTPPassword { get; private set; }
        public string ActivationID { get; private set; }
        public FileExchangeProtocols FileExchangeProtocol { get; private set; }
        public bool UseSecurity { get; private set; }

        private static Customer m_cCurrent = null;
        public static Customer Current { get => m_cCurrent; }

        private List<Impregnation> m_ariImpregnations;
        public List<Impregnation> Impregnations
        {
            get
            {
                // The list is fetched once per customer and cached; a null result is fetched again
                // on the next read.
                if (m_ariImpregnations != null)
                {
                    return m_ariImpregnations;
                }

                m_ariImpregnations = Impregnation.GetImpregnations(CalcParametersID);

                return m_ariImpregnations;
            }
        }

        public CalcParameterIDs CalcParametersID { get; private set; }

        public bool IsMaintenance
        {
            // The constructor forces UseSecurity on for FranceMaintenance and nothing else sets
            // it, so this is true exactly when UseSecurity is false.
            get
            {
                if (CalcParametersID == CalcParameterIDs.FranceMaintenance)
                {
                    return false;
                }

                if (UseSecurity)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Number of measurements per entry: 4 for the SolrenorPP2017 profile, 3 for UTE calculation
        /// parameters, otherwise 2. The ID check wins over the calculation type.
        /// </summary>
        public int MeasurementsCount
        {
            get
            {
                if (ID.Equals("SolrenorPP2017"))
                {
                    return 4;
                }

                if (CalcParametersID == CalcParameterIDs.UTE)
                {
                    return 3;
                }

                return 2;
            }
        }

        /// <summary>
        /// Both flags use the same profile ID check as MeasurementsCount.
        /// </summary>
        public bool HideDetails { get => ID.Equals("SolrenorPP2017"); }
        public bool ShowNoEntryIcon { get => ID.Equals("SolrenorPP2017"); }

        public bool IsStandardCalculation { get => !IsMultivariateCalculation; }
        public bool IsMultivariateCalculation { get => CalcParametersID == CalcParameterIDs.Multivariate; }

        public bool IsUTE { get => ID == "UTE"; }

        /// <summary>
        /// Reads one data row. ID, Code, Name and the calculation-parameter cell are cast directly,
        /// so a non-null cell that is not text throws InvalidCastException.
        /// </summary>
        private Customer(FlexCel.XlsAdapter.XlsFile p_xfData, int p_nRow)
        {
            ID = (string)p_xfData.GetCellValue(p_nRow, (int)ExcelCols.ID);
            Code = (string)p_xfData.GetCellValue(p_nRow, (int)ExcelCols.Code);
            Name = (string)p_xfData.GetCellValue(p_nRow, (int)ExcelCols.Name);
            // Optional columns go through GetStringValue, which substitutes the given fallback
            // when the cell is blank; the SFTP credentials fall back to the ID and Code.
            DefaultPoluxCode = GetStringValue(p_xfData, p_nRow, ExcelCols.DefaultPoluxCode, "ABCDEF");

            SFTPUserName = GetStringValue(p_xfData, p_nRow, ExcelCols.SFTPUserName, ID);
            SFTPPassword = GetStringValue(p_xfData, p_nRow, ExcelCols.SFTPPassword, Code);
            // The default activation ID is the number of customers already loaded, as two digits:
            // the third row loaded sees Count 2 and gets "02". A forced reload clears the list
            // first, so the numbering restarts.
            string strDefaultActivationID = string.Format(CultureInfo.InvariantCulture, "{0:00}", Items == null ? 0 : Items.Count);
            ActivationID = GetStringValue(p_xfData, p_nRow, ExcelCols.ActivationID, strDefaultActivationID);

            {
                string strFileExchangeProtocol = GetStringValue(p_xfData, p_nRow, ExcelCols.FileExchangeProtocol, FileExchangeProtocols.SFTP.ToString());

                // Only the exact text "SMB" selects SMB; any other value, including a blank cell,
                // gives SFTP.
                if (strFileExchangeProtocol == FileExchangeProtocols.SMB.ToString())
                {
                    FileExchangeProtocol = FileExchangeProtocols.SMB;
                }
                else
                {
                    FileExchangeProtocol = FileExchangeProtocols.SFTP;
                }
            }

            string strCalcParametersID = (string)p_xfData.GetCellValue(p_nRow, (int)ExcelCols.CalParametersID);
            // Enum.Parse is case-sensitive and throws on an unknown or missing name, which aborts
            // the whole load.
            CalcParametersID = (CalcParameterIDs)Enum.Parse(typeof(CalcParameterIDs), strCalcParametersID);

            // Only "yes", in any letter case, enables security; "True" or a blank cell leaves it
            // off.
            if (GetStringValue(p_xfData, p_nRow, ExcelCols.UseSecurity, "False").ToLower() == "yes")
            {
                UseSecurity = true;
            }
            else
            {
                UseSecurity = false;
            }

            // FranceMaintenance always uses security, whatever the column says.
            if (CalcParametersID == CalcParameterIDs.FranceMaintenance)
            {
                UseSecurity = true;
            }
        }

        public static async Task LoadCustomersAsync(bool p_bForceReload = false)
        {
            if (m_bAreCustomersLoaded && !p_bForceReload)
                return;
            FlexCel.XlsAdapter.XlsFile l_xfCustomers = null;
            try
            {
                // Opening the workbook runs on the thread pool, so the caller's thread is not
                // blocked while the file is read.
                await Task.Run(() =>
                {
                    l_xfCustomers = new FlexCel.XlsAdapter.XlsFile(ApplicationSettings.CustomersFilePath);
                });
            }
            catch (Exception ex)
            {
                throw ex;
            }

            // Customers are read from the first sheet.
            l_xfCustomers.ActiveSheet = 1;

            // Remembered before the list is cleared, so the same customer can be reselected
            // afterward.
            string strCurrentCustomerID = Current?.ID;
            if (p_bForceReload)
            {
                // Option descriptions are cleared together with the list, so both are rebuilt from
                // the same rows.
                m_arcItems.Clear();
                CopyProtection.Current.ClearOptionDescriptions();
            }

            // Row 1 is skipped as the header; rows whose ID cell is not a non-empty string are
            // ignored.
            for (int nRow = 2; nRow <= l_xfCustomers.RowCount; ++nRow)
            {
                object cellIDValue = l_xfCustomers.GetCellValue(nRow, (int)ExcelCols.ID);
                if (cellIDValue is string && !string.IsNullOrEmpty((string)cellIDValue))
                {
                    var customer = new Customer(l_xfCustomers, nRow);

                    m_arcItems.Add(customer);

                    CopyProtection.Current.AddOrUpdateOptionDescription(customer.ActivationID, customer.Name);
                }
            }

            if (!string.IsNullOrEmpty(strCurrentCustomerID))
            {
                // Clearing the current customer defeats SetCurrent's same-ID early return. Current
                // then points to the new instance from this load and CustomerChanged fires; if the
                // ID is no longer present, Current becomes null.
                m_cCurrent = null;
                SetCurrent(strCurrentCustomerID);
            }

            m_bAreCustomersLoaded = true;
        }
        /// <summary>
        /// Selecting the ID that is already current does nothing and raises no event. Otherwise the
        /// first match, or null when none matches, becomes current and CustomerChanged fires with a
        /// null sender.
        /// </summary>
        public static void SetCurrent(string p_strCustomerID)
        {
            if (m_cCurrent != null)
            {
                if (m_cCurrent.ID.Equals(p_strCustomerID))
                {
                    return;
                }
            }

            m_cCurrent = m_arcItems.Find(X => X.ID.Equals(p_strCustomerID));

            CustomerChanged?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Exact, case-sensitive ID match; the first match in load order wins, and null means none.
        /// </summary>
        public static Customer GetItem(string p_strID)
        {
            foreach (var customer in m_arcItems)
            {
                if (customer.ID.Equals(p_strID))
                {
                    return customer;
                }
            }

            return null;
        }

        public static Customer GetItemFromCode(string p_strCode)
        {
            // The query is upper-cased but compared exactly, so it matches only codes stored in
            // upper case; a null code throws.
            string strCodeUpper = p_strCode.ToUpper();
            foreach (var customer in m_arcItems)
            {
                if (customer.Code.Equals(strCodeUpper))
                {
                    return customer;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first customer in load order with that activation ID, or null.
        /// </summary>
        public static Customer GetItemFromActivationOption(string p_strActivationOption)
        {
            foreach (var customer in m_arcItems)
            {
                if (customer.ActivationID.Equals(p_strActivationOption))
                {
                    return customer;
                }
            }

            return null;
        }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// A null cell yields the default without formatting. Otherwise the cell's display text is
        /// used, and empty text also falls back to the default.
        /// </summary>
        private string GetStringValue(FlexCel.XlsAdapter.XlsFile p_xfData, int p_nRow, ExcelCols p_ecCol, string p_strDefault)
        {
            if (p_xfData.GetCellValue(p_nRow, (int)p_ecCol) == null)
                return p_strDefault;

            string strValue = (string)p_xfData.GetStringFromCell(p_nRow, (int)p_ecCol);

            if (string.IsNullOrEmpty(strValue))
            {
                strValue = p_strDefault;
            }

            return strValue;
        }
    }
}
