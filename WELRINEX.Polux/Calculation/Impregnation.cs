using System;
using System.Collections.Generic;
using System.Text;

using WELRINEX.Polux.Localization;

namespace WELRINEX.Polux.Calculation
{
    /// <summary>
    /// This class define an impregnation (e.g. Leachate XXX)
    /// </summary>
    public class Impregnation
    {
        /// <summary>
        /// This is a process-wide registry with one instance per ID. It is not synchronised.
        /// </summary>
        private static List<Impregnation> m_ariItems = new List<Impregnation>();

        /// <summary>
        /// Gets the item of the list
        /// </summary>
        public static List<Impregnation> Items { get { return m_ariItems; } }

        /// <summary>
        /// Gets the impregnation ID
        /// </summary>
        public String ID { get; private set; }

        /// <summary>
        /// Gets the impregnation name
        /// </summary>
        public String Name { get; private set; }

        /// <summary>
        /// Creates a new impregnation
        /// </summary>
        /// <param name="p_strID">The impregnation ID</param>
        internal Impregnation(String p_strID)
        {
            this.ID = p_strID;

            // Each instance subscribes to the static culture event and never unsubscribes, so
            // registered items live for the whole process. Calling the handler once here sets the
            // first Name.
            LocalStrings.CultureChanged += this.LocalStrings_CultureChanged;
            this.LocalStrings_CultureChanged(this, EventArgs.Empty);

            // The constructor registers the item itself, so calling it directly with an existing
            // ID creates a duplicate entry.
            m_ariItems.Add(this);
        }

        /// <summary>
        /// Returns a string that will represent the object
        /// </summary>
        public override String ToString()
        {
            return this.Name;
        }

        /// <summary>
        /// Gets a new impregnation
        /// </summary>
        /// <param name="p_strID">Impregnation id</param>
        public static Impregnation GetItem(String p_strID)
        {
            // The ID match is ordinal and case-sensitive, and an unknown ID is created and
            // registered on demand. A null ID throws once the list is not empty.
            Impregnation l_iItem = m_ariItems.Find(X => X.ID.Equals(p_strID));
            if (l_iItem == null)
            {
                l_iItem = new Impregnation(p_strID);
            }

            return l_iItem;
        }

        /// <summary>
        /// Gets all the impregnations for the specified calc parameter
        /// </summary>
        /// <param name="p_cpID">The calc parameter ID</param>
        /// <returns>The impregnations</returns>
        public static List<Impregnation> GetImpregnations(CalcParameterIDs p_cpID)
        {
            return StandardCalcParameters.GetImpregnations(p_cpID);
        }

        /// <summary>
        /// Called when the culture is changed
        /// </summary>
        private void LocalStrings_CultureChanged(Object sender, EventArgs e)
        {
            // The localization key has the form "Impregnations.<ID>", so every ID needs a matching
            // localized string.
            this.Name = LocalStrings.GetString(String.Format("{0}.{1}", "Impregnations", this.ID));
        }
    }
}
