/*
 * Loads every species row from the embedded species workbook once, on first use of the type, and
 * keeps the rows in a shared static list. Each row becomes an instance that reads its ID, code,
 * density, force limit and two nominal strengths, then appends itself to the list. Each instance
 * also keeps its display name in step with the current culture. Callers find a species by ID and
 * pick the nominal that matches the pole length.
 */
using WELRINEX.Polux.Localization;
using System;
using System.Collections.Generic;

namespace WELRINEX.Polux.Calculation
{
    /// <summary>
    /// Represents a Species loaded from XLS file.
    /// </summary>
    public class Species
    {
        /// <summary>
        /// Parameters column names [matched with XLS file].
        /// </summary>
        private enum ParametersCols
        {
            /// <summary>
            /// The values are the column numbers that Convert.ToInt32 passes to the reader.
            /// </summary>
            ID = 1,
            Code = 2,
            NominalMpaLess15_24 = 3,
            NominalMpaMore15_24 = 4,
            NominalPSILess50 = 5,
            NominalPSIMore50 = 6,
            Density = 7,
            YoungForceLimit = 8
        }

        #region Static members
        private static List<Species> m_arsItems;
        private static bool m_bLoaded;        
        #endregion Static members
    
        #region Public properties
        /// <summary>
        /// Returns the shared list itself, not a copy.
        /// </summary>
        public static List<Species> Items => m_arsItems;

        public string ID
        {
            get;
            private set;
        }

        public string Name
        {
            get;
            private set;
        }

        public string Code
        {
            get;
            private set;
        }

        public double Density
        {
            get;
            private set;
        }

        internal int? YoungForceLimit
        {
            get;
            private set;
        }

        #endregion Public properties
        #region Private members
        double? m_dNominalLess15_24;
        double? m_dNominalMore15_24;
        #endregion Private members

        static Species()
        {
            m_arsItems = new List<Species>();
            m_bLoaded = false;
            if (m_bLoaded == false)
            {
                m_bLoaded = true;
                ParametersReader oParams = new ParametersReader("Species");
                // Reading starts at row 3 and runs through the sheet's last row; each constructor
                // call adds its own instance to the list.
                for (int nRow = 3; nRow <= oParams.RowsCount; ++nRow)
                {
                    new Species(oParams, nRow);
                }
            }
        }

        public override string ToString()
        {
            return Name;
        }

        internal Species(ParametersReader p_prReader, int p_nRow)
        {
            ID = p_prReader.GetString(p_nRow, ParametersCols.ID);
            Code = p_prReader.GetString(p_nRow, ParametersCols.Code);
            Density = p_prReader.GetDouble(p_nRow, ParametersCols.Density);
            // Null when the cell is not numeric; CorrectMoisture reads its Value.
            YoungForceLimit = p_prReader.GetInt(p_nRow, ParametersCols.YoungForceLimit);

            // GetDouble gives NaN, not null, for non-numeric cells, so these fields hold a value
            // for every row.
            m_dNominalLess15_24 = p_prReader.GetDouble(p_nRow, ParametersCols.NominalMpaLess15_24);
            m_dNominalMore15_24 = p_prReader.GetDouble(p_nRow, ParametersCols.NominalMpaMore15_24);

            // Every instance subscribes, and the direct call sets Name at once rather than waiting
            // for the first culture change.
            LocalStrings.CultureChanged += LocalStrings_CultureChanged;
            LocalStrings_CultureChanged(this, EventArgs.Empty);
            m_arsItems.Add(this);
        }

        /// <summary>
        /// Gets a Species by its ID
        /// </summary>
        /// <param name="p_strID">Desired Species ID</param>
        /// <returns>Found Species or null.</returns>
        public static Species GetItem(string p_strID)
        {
            // Returns the first species whose ID matches exactly, or null; with duplicate IDs the
            // earlier row wins.
            return m_arsItems.Find(X => X.ID.Equals(p_strID));
        }

        /// <summary>
        /// Gets a Nominal value given pole length.
        /// </summary>
        /// <param name="p_dPoleLength">Pole length in Meters</param>
        /// <returns>Fiber Nominal</returns>
        public double? GetNominal(double? p_dPoleLength)
        {
            if (!p_dPoleLength.HasValue)
            {
                return null;
            }
            // A pole of exactly 15.24 m uses the second nominal.
            if (p_dPoleLength.Value < 15.24)
            {
                return m_dNominalLess15_24;
            }
            return m_dNominalMore15_24;
        }

        /// <summary>
        /// Updates all when culture is changed.
        /// </summary>
        private void LocalStrings_CultureChanged(object sender, EventArgs e)
        {
            Name = LocalStrings.GetString($"Species.{ID}");
        }
    }
}
