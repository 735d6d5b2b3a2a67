using FlexCel.XlsAdapter;
using System;
using System.Reflection;

namespace WELRINEX.Polux.Calculation
{
    /// <summary>
    /// Parameters file reader.
    /// </summary>
    internal class ParametersReader
    {
        /// <summary>
        /// Workbook read from an embedded resource; only the second sheet (ActiveSheet = 1) is
        /// read.
        /// </summary>
        private XlsFile m_xfData;

        internal int RowsCount
        {
            get
            {
                return m_xfData.RowCount;
            }
        }

        /// <summary>
        /// Constructor : loads file into device object.
        /// </summary>
        /// <param name="p_strFileName">an XLS file name without extansion.</param>
        internal ParametersReader(string p_strFileName)
        {
            // Resource name is namespace plus file name plus ".xlsx", so the workbook must be
            // embedded under Calculation with that exact name.
            Assembly ActualAssembly = typeof(StandardCalcParameters).GetTypeInfo().Assembly;
            string strResource = $"WELRINEX.Polux.Calculation.{p_strFileName}.xlsx";
            using (System.IO.Stream oResource = ActualAssembly.GetManifestResourceStream(strResource))
            {
                // The stream is disposed after loading, so the whole file must be read in the
                // constructor.
                m_xfData = new XlsFile(oResource, false);
                m_xfData.ActiveSheet = 1;
            }
        }

        /// <summary>
        /// Gets a specific cell text value given its row.
        /// </summary>
        /// <param name="p_nRow">desired row</param>
        /// <param name="p_cColumn">enum value that represents column</param>
        /// <returns>cell value or NULL</returns>
        internal string GetString(int p_nRow, Enum p_cColumn)
        {
            // Enum members are mapped to column numbers by their integer values.
            return GetString(p_nRow, Convert.ToInt32(p_cColumn));
        }

        /// <summary>
        /// Gets a specific cell text value given its row.
        /// </summary>
        /// <param name="p_nRow">desired row</param>
        /// <param name="p_nColumn">column number</param>
        /// <returns>cell value or NULL</returns>
        internal string GetString(int p_nRow, int p_nColumn)
        {
            // The cast throws if the cell holds a non-text value such as a number.
            return (string)m_xfData.GetCellValue(p_nRow, p_nColumn);
        }

        /// <summary>
        /// Gets a specific cell double value given its row.
        /// </summary>
        /// <param name="p_nRow">desired row</param>
        /// <param name="p_cColumn">enum value that represents column</param>
        /// <returns>cell value or NaN</returns>
        internal double GetDouble(int p_nRow, Enum p_cColumn)
        {
            return GetDouble(p_nRow, Convert.ToInt32(p_cColumn));
        }

        /// <summary>
        /// Gets a specific cell double value given its row.
        /// </summary>
        /// <param name="p_nRow">desired row</param>
        /// <param name="p_nColumn">column number</param>
        /// <returns>cell value or NaN</returns>
        internal double GetDouble(int p_nRow, int p_nColumn)
        {
            object objCell = m_xfData.GetCellValue(p_nRow, p_nColumn);
            // Formula cells hold their cached result; unwrap it so computed cells read like plain
            // numbers.
            if (objCell is FlexCel.Core.TFormula)
            {
                objCell = ((FlexCel.Core.TFormula)objCell).Result;
            }
                
            if (objCell is double)
            {
                return (double)objCell;
            }
            // Text, empty and other non-numeric cells all become NaN.
            return double.NaN;
        }

        /// <summary>
        /// Gets a specific cell int value given its row.
        /// </summary>
        /// <param name="p_nRow">desired row</param>
        /// <param name="p_cColumn">enum value that represents column</param>
        /// <returns>cell value or NULL</returns>
        internal int? GetInt(int p_nRow, Enum p_cColumn)
        {
            return GetInt(p_nRow, Convert.ToInt32(p_cColumn));
        }

        /// <summary>
        /// Gets a specific cell int value given its row.
        /// </summary>
        /// <param name="p_nRow">desired row</param>
        /// <param name="p_nColumn">column number</param>
        /// <returns>cell value or NULL</returns>
        internal int? GetInt(int p_nRow, int p_nColumn)
        {
            double dCell = GetDouble(p_nRow, p_nColumn);
            if (double.IsNaN(dCell))
            {
                return null;
            }
            // Truncates toward zero; 7.9 becomes 7.
            return (int)dCell;
        }

        /// <summary>
        /// Gets a specific cell bool value given its row.
        /// </summary>
        /// <param name="p_nRow">desired row</param>
        /// <param name="p_cColumn">enum value that represents column</param>
        /// <returns>true if the cell holds "X"</returns>
        internal bool GetBool(int p_nRow, Enum p_cColumn)
        {
            return GetBool(p_nRow, Convert.ToInt32(p_cColumn));
        }

        /// <summary>
        /// Gets a specific cell bool value given its row.
        /// </summary>
        /// <param name="p_nRow">desired row</param>
        /// <param name="p_nColumn">column number</param>
        /// <returns>true if the cell holds "X"</returns>
        internal bool GetBool(int p_nRow, int p_nColumn)
        {
            string strCell = GetString(p_nRow, p_nColumn);
            if (string.IsNullOrEmpty(strCell))
            {
                return false;
            }
            // Case-sensitive: only an uppercase "X" counts as true.
            return strCell.Equals("X");
        }
    }
}
