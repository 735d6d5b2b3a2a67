/*
 * Holds the sample curve of one measurement and the values derived from it. Raw ("rough") samples
 * come from three-character fields of a device string, from a Base64 byte string, or from one
 * repeated value, optionally multiplied by a scale factor. Every constructor then calls
 * Initialize, which trims trailing zero samples, takes the rounded mean of the last samples as the
 * result, and builds Values. For moisture, Value and Values pass through
 * PoluxMeasurement.GetRealMoisture; for the other types they equal the rough data. XMLString
 * divides by the same factor to turn the samples back into bytes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using WELRINEX.Polux.Communication;

namespace WELRINEX.Polux.Measurement
{
    class MeasValues
    {
        /// <summary>
        /// Initialize sets no result for Undefined, so IsValid stays false for it.
        /// </summary>
        internal enum MeasTypes
        {
            Undefined = 0,
            ScrewPower = 1,
            Moisture = 2,
            Force = 3,
            PinsPower = 4
        }

        private MeasTypes m_mtType;
        private List<int> m_arnRoughValues;
        private List<int> m_arnSmoothValues;
        private int? m_nRoughValue;
        private List<int> m_arnValues;
        internal MeasTypes MeasType
        {
            get { return m_mtType; }
        }
        /// <summary>
        /// Needs a known type, at least one sample, and both results that Initialize sets.
        /// </summary>
        internal bool IsValid
        {
            get
            {
                if (m_mtType == MeasTypes.Undefined)
                    return false;
                if (Count == 0)
                    return false;
                if (m_nValue.HasValue == false)
                    return false;
                if (m_nRoughValue.HasValue == false)
                    return false;

                return true;
            }
        }
        internal int Count
        {
            get
            {
                if (m_arnRoughValues == null)
                    return 0;
                return m_arnRoughValues.Count;
            }
        }
        internal List<int> RoughValues
        {
            get { return m_arnRoughValues; }
        }
        internal List<int> SmoothValues
        {
            get
            {
                if (m_arnSmoothValues != null)
                    return m_arnSmoothValues;

                // Computed once on first read and cached, from m_arnValues with a centred
                // five-sample average, so later changes to the samples are not reflected. For
                // 10,20,30,40,50 the first value averages 10,20,30 = 20 and the middle one
                // averages all five = 30.
                m_arnSmoothValues = new List<int>(m_arnValues.Count);

                for (int i = 0; i < m_arnValues.Count; i++)
                    m_arnSmoothValues.Add(GetAverageValue(m_arnValues, i, 5));

                return m_arnSmoothValues;
            }
        }
        internal int? RoughValue
        {
            get { return m_nRoughValue; }
        }
        internal bool IsFlat
        {
            // An empty list also counts as flat.
            get { return m_arnRoughValues.Exists(X => X > 0) == false; }
        }
        internal List<int> Values
        {
            get
            {
                if (m_arnValues == null)  // for all measurements except moisture
                    return m_arnRoughValues; 

                return m_arnValues; // moisture only: same values than m_arnRoughValues, but removed 0 values, and taking care of calibration factor
            }
        }
        private int? m_nValue;
        internal int? Value
        {
            get { return m_nValue; }
        }
        
        /// <summary>
        /// Get a Base64 string, containing the 8 bits data
        /// VERY IMPORTANT: this must return the SAME string than the Java SDK to maintain communication with the DW
        /// </summary>
        internal string XMLString
        {
            // Each sample is divided by the factor used on load and truncated to a byte; with
            // factor 2, a sample of 300 becomes 150.
            get
            {
                byte[] arbBytes = new byte [m_arnRoughValues.Count];
                for (int i = 0; i < m_arnRoughValues.Count; i++)
                    arbBytes[i] = (byte)(m_arnRoughValues[i] / m_dFactor); 

                return Convert.ToBase64String(arbBytes);
            }
        }
        internal int MaxValuesCount
        {
            get { return GetMaxValuesCount(MeasType); }
        }

        /// <summary>
        /// Needs m_arnRoughValues, m_mtType and m_dFactor set beforehand; every constructor ends by
        /// calling it.
        /// </summary>
        private void Initialize()
        {
            // For moisture, we need to truncate to the first 0 value at the END (a 0 can be in the middle, meaning the pin power was not powerfull enough)
            int nTruncIndex = m_arnRoughValues.Count - 1;
            // For moisture whose last sample is non-zero, the trim point moves back to the last
            // zero sample, or to -1 if there is none. Otherwise it stays at the last index.
            if (m_mtType == MeasTypes.Moisture && m_arnRoughValues[nTruncIndex] != 0) // last value not 0
            {
                while (nTruncIndex >= 0 && m_arnRoughValues[nTruncIndex] != 0)
                    nTruncIndex--;
            }

            // Keep only Amp slopes values greater than 0
            if (m_arnRoughValues.TrueForAll(X => X == 0) == false)
            {
                // Walks back from the trim point to the nearest positive sample and removes the
                // non-positive run after it, up to the trim point. Example: 3,8,0,0 finds 8 at
                // index 1, removes indices 2..3 and leaves 3,8. Moisture 5,7,0,0,3,4 has trim
                // point 3 and becomes 5,7,3,4. An all-zero list is left untouched.
                for (int i = nTruncIndex; i > 0; i--)
                {
                    if (m_arnRoughValues[i] > 0)
                    {
                        m_arnRoughValues.RemoveRange(i + 1, nTruncIndex - i);
                        break;
                    }
                }
            }

            // The result is the rounded mean of the last 10 samples, or of the last 5 for force.
            switch (m_mtType)
            {
                case MeasTypes.ScrewPower:
                    m_nRoughValue = GetLastAverageValue(10);
                    m_nValue = m_nRoughValue;
                    break;

                case MeasTypes.Force:
                    m_nRoughValue = GetLastAverageValue(5);
                    m_nValue = m_nRoughValue;
                    break;

                case MeasTypes.PinsPower:
                    m_nRoughValue = GetLastAverageValue(10);
                    m_nValue = m_nRoughValue;
                    break;

                case MeasTypes.Moisture:
                    m_nRoughValue = GetLastAverageValue(10);
                    // A flat moisture curve reports 0 without conversion.
                    m_nValue = IsFlat ? 0 : PoluxMeasurement.GetRealMoisture((int)m_nRoughValue); // Try to calculate real moisture
                    break;
            }

            if (m_mtType == MeasTypes.Moisture)
            {
                m_arnValues = new List<int>(m_arnRoughValues.Capacity);
                if (IsFlat == false)
                {
                    foreach (int nValue in m_arnRoughValues)
                    {
                        // Samples that GetRealMoisture cannot convert are dropped, so Values can
                        // be shorter than RoughValues; a flat curve instead gets one 0 per sample.
                        int? nCorrectedValue = PoluxMeasurement.GetRealMoisture(nValue);
                        if (nCorrectedValue.HasValue)
                            m_arnValues.Add((int)nCorrectedValue);
                    }
                }
                else
                {
                    foreach (int nValue in m_arnRoughValues)
                        m_arnValues.Add(0);
                }
            }
            else
            {
                // A separate copy, so later edits to the rough samples leave Values unchanged.
                m_arnValues = new List<int>(m_arnRoughValues);
            }
        }

        /// <summary>
        /// Scale multiplied into the samples on load and divided out again by XMLString.
        /// </summary>
        double m_dFactor = 1;
        private void InitializeFromPoluxString(ref string p_strData, int p_nStartIndex, int p_nCount, MeasTypes p_mtType, double p_dFactor)
        {
            m_mtType = p_mtType;
            m_dFactor = p_dFactor;

            m_arnRoughValues = new List<int>(p_nCount);
            for (int i = 0; i < p_nCount; i++)
            {
                // Field i starts 3*i characters after the start index; with start 10, i = 2 reads
                // characters 16..18. Fields for which GetIntValue returns null are skipped, so
                // fewer than p_nCount samples may be kept. The others are multiplied by the factor
                // and truncated.
                int index = p_nStartIndex + i * 3;
                int? nValue = BaseMessage.GetIntValue(p_strData.Substring(index, 3));
                if (nValue != null)
                    m_arnRoughValues.Add((int)(nValue.Value * p_dFactor));
            }

            Initialize();

        }

        internal MeasValues(ref string p_strData, int p_nStartIndex, int p_nCount, MeasTypes p_mtType)
        {
            InitializeFromPoluxString(ref p_strData, p_nStartIndex, p_nCount, p_mtType, 1);
        }

        internal MeasValues(ref string p_strData, int p_nStartIndex, int p_nCount, MeasTypes p_mtType, double p_dFactor)
        {
            InitializeFromPoluxString(ref p_strData, p_nStartIndex, p_nCount, p_mtType, p_dFactor);
        }


        private void InitializeFromXMLString(string p_strXMLString, MeasTypes p_mtType, double p_dFactor)
        {
            m_mtType = p_mtType;
            m_dFactor = p_dFactor;

            // Convert the Base64 string into a byte array
            char[] charBase64 = p_strXMLString.ToCharArray();
            // Each decoded byte becomes one sample, multiplied by the factor and truncated.
            byte[] arbBytes = Convert.FromBase64CharArray(charBase64, 0, charBase64.Length);

            if (p_mtType == MeasTypes.Force)
                DebugTableContent(arbBytes);
    
            // Copy the byte array into an array of integers
            m_arnRoughValues = new List<int>(arbBytes.Length);
            for (int i = 0; i < arbBytes.Length; i++)
                m_arnRoughValues.Add((int)(arbBytes[i] * m_dFactor));

            Initialize();
        }

        internal MeasValues(string p_strXMLString, MeasTypes p_mtType)
        {
            InitializeFromXMLString(p_strXMLString, p_mtType, 1);
        }

        internal MeasValues(string p_strXMLString, MeasTypes p_mtType, double p_dFactor)
        {
            InitializeFromXMLString(p_strXMLString, p_mtType, p_dFactor);
        }

        /// <summary>
        /// Fills MaxValuesCount copies of the value, so an Undefined type gets no samples. Values
        /// above 255 set the factor to 2, so that XMLString halves them.
        /// </summary>
        internal MeasValues(int p_nUniqueValue, MeasTypes p_mtType)
        {
            m_mtType = p_mtType;
            if (p_nUniqueValue > 255)
                m_dFactor = 2; 

            // Build the measurements with the same unique value
            m_arnRoughValues = new List<int>(MaxValuesCount);

            for (int i = 0; i < MaxValuesCount; i++)
                m_arnRoughValues.Add(p_nUniqueValue);

            // A zero moisture curve gets 1 at both ends, so IsFlat is false and the result goes
            // through GetRealMoisture instead of being forced to 0.
            if (p_mtType == MeasTypes.Moisture && p_nUniqueValue == 0)
            {
                m_arnRoughValues[MaxValuesCount - 1] = 1;
                m_arnRoughValues[0] = 1;
            }

            Initialize();
        }

        /// <summary>
        /// The count is clamped to the list length. Math.Round rounds halves to even: for 10,20,25
        /// with two values, 22.5 becomes 22.
        /// </summary>
        internal static int GetLastAverageValue(List<int> p_arnValues, int p_nNbValues)
        {
            int nSum = 0;

            if (p_nNbValues > p_arnValues.Count)
                p_nNbValues = p_arnValues.Count;
            for (int i = p_arnValues.Count - p_nNbValues; i < p_arnValues.Count; i++)
                nSum += p_arnValues[i];

            return (int)Math.Round((double)nSum / p_nNbValues);
        }

        /// <summary>
        /// Number of samples a curve of each type holds; this is also the field count ListToString
        /// pads to.
        /// </summary>
        internal static int GetMaxValuesCount(MeasTypes p_mtType)
        {
            switch (p_mtType)
            {
                case MeasTypes.Force:
                case MeasTypes.PinsPower:
                    return 50;
                case MeasTypes.Moisture:
                    return 60;
                case MeasTypes.ScrewPower:
                    return 100;
                default:
                    return 0;
            }
        }

        internal string GetRoughValuesString(char p_cSeparator)
        {
            return ListToString(p_cSeparator, m_arnRoughValues);
        }

        internal string GetValuesString(char p_cSeparator)
        {
            return ListToString(p_cSeparator, Values);
        }

        /// <summary>
        /// Scales in place with truncation; Value, RoughValue, Values, SmoothValues and the stored
        /// factor are not recomputed.
        /// </summary>
        internal void ApplyFactorOnRoughValues(double p_dFactor)
        {
            for (int i = 0; i < m_arnRoughValues.Count; i++)
                m_arnRoughValues[i] = (int)(m_arnRoughValues[i] * p_dFactor);
        }

        #region Private methods
        private void DebugTableContent<T>(IEnumerable<T> p_arValues)
        {
            bool bFirst = true;

            foreach (T oValue in p_arValues)
            {
                if (bFirst == true)
                    bFirst = false;
            }
        }

        private string ListToString(char p_cSeparator, List<int> p_arnData)
        {
            StringBuilder l_sbValuesBuilder = new StringBuilder();
            bool l_bFirstValue = true;
           
            foreach (int nValue in p_arnData)
            {
                if (l_bFirstValue == true)
                {
                    l_bFirstValue = false;
                }
                else
                {
                    l_sbValuesBuilder.Append(p_cSeparator);
                }

                l_sbValuesBuilder.Append(Convert.ToString(nValue, CultureInfo.InvariantCulture));
            }

            // Pads so that a shorter, non-empty list still yields MaxValuesCount fields: 48 force
            // values give 47 separators plus 2 padding, which is 50 fields. More values than the
            // maximum make the count negative, which Append rejects with
            // ArgumentOutOfRangeException.
            l_sbValuesBuilder.Append(p_cSeparator, MaxValuesCount - p_arnData.Count);

            return l_sbValuesBuilder.ToString();
        }
        
        private int GetLastAverageValue(int p_nNbValues)
        {
            return GetLastAverageValue(m_arnRoughValues, p_nNbValues);
        }

        /// <summary>
        /// Averages a window reaching p_nValuesCount / 2 samples either side of the index, cut at
        /// the list ends, using truncating integer division; with 5, index 0 averages indices 0..2.
        /// </summary>
        private int GetAverageValue(IList<int> p_arnValues, int p_nIndex, int p_nValuesCount)
        {
            int nEdges = p_nValuesCount / 2;
            int nStartIndex = p_nIndex - nEdges;
            if (nStartIndex < 0)
                nStartIndex = 0;
            int nEndIndex = p_nIndex + p_nValuesCount / 2;
            if (nEndIndex > p_arnValues.Count - 1)
                nEndIndex = p_arnValues.Count - 1;
            int nNumber = nEndIndex - nStartIndex + 1;
            int nSum = 0;
            for (int i = nStartIndex; i <= nEndIndex; i++)
                nSum += p_arnValues[i];

            return nSum / nNumber;
        }
        #endregion
        
    }
}
