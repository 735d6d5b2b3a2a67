/*
 * Holds one detection slope as a time and an amplitude, parsed from and written as fixed-width
 * text such as "0120/035" (time 120, amplitude 35).
 */
using System.Globalization;

namespace WELRINEX.Polux.Measurement
{
    public class DetectionSlope
    {
        private int m_nTime;
        private int m_nAmp;

        public int Time
        {
            get { return m_nTime; }
            set { m_nTime = value; }
        }

        public int Amp
        {
            get { return m_nAmp; }
            set { m_nAmp = value; }
        }

        public DetectionSlope(int p_nTime, int p_nAmp)
        {
            m_nTime = p_nTime;
            m_nAmp = p_nAmp;
        }

        /// <summary>
        /// A 6-character value is read as a 2-digit time and a 3-digit amplitude. Any other length
        /// is read as 4 digits, a separator at position 4, then 3 digits, the layout ToString
        /// writes. The separator is skipped, not checked; shorter or non-numeric text makes
        /// Substring or int.Parse throw.
        /// </summary>
        public DetectionSlope(string p_strValue)
        {
            Clear();

            if (p_strValue.Length == 6) // Secs4 - can only in value, as a attribute in XML
            {
                m_nTime = int.Parse(p_strValue.Substring(0, 2), CultureInfo.InvariantCulture);
                m_nAmp = int.Parse(p_strValue.Substring(3, 3), CultureInfo.InvariantCulture);
            }
            else
            {
                m_nTime = int.Parse(p_strValue.Substring(0, 4), CultureInfo.InvariantCulture);
                m_nAmp = int.Parse(p_strValue.Substring(5, 3), CultureInfo.InvariantCulture);
            }
        }

        public void Clear()
        {
            m_nTime = 0;
            m_nAmp = 0;
        }

        public override string ToString()
        {
            return string.Format("{0:0000}/{1:000}", m_nTime, m_nAmp);
        }
    }
}
