/*
 * Holds one device message as a command number, a text content and a two-character hexadecimal
 * checksum, and converts the content into typed values on demand. A received frame goes through
 * Initialize(string), which parses an optional three-digit command prefix, keeps the middle as
 * content, takes the last two characters as checksum and compares it with GetChecksum. An outgoing
 * message goes through Initialize(command, code, content), which computes and stores its own
 * checksum. The typed properties parse Content again on every read through the static helpers; the
 * int, double, time and date helpers report failure as null or DateTime.MinValue instead of
 * throwing.
 */
using System;
using System.Globalization;
using WELRINEX.Polux.Measurement;

namespace WELRINEX.Polux.Communication
{
    /// <summary>
    /// Class representing a message send or received (to/from a POLUX device)
    /// </summary>
    public abstract class BaseMessage
    {
        #region Constantes

        /// <summary>
        /// Time format
        /// </summary>
        protected const string TIME_FORMAT = "HHmmss";

        /// <summary>
        /// Date format
        /// </summary>
        protected const string DATE_FORMAT = "ddMMyyyy";

        #endregion Constantes

        #region Variables

        /// <summary>
        /// Set only by the Initialize overloads and keeps the enum's default until one of them
        /// runs.
        /// </summary>
        private PoluxCommands m_cCommand;

        /// <summary>
        /// Two hex characters: the last two of a received frame, or the value computed for an
        /// outgoing message. It stays empty for received frames shorter than six characters, which
        /// makes IsValid false.
        /// </summary>
        private string m_strChecksum = string.Empty;

        /// <summary>
        /// The text between command number and checksum in a received frame. It is protected, so
        /// derived messages can read it directly.
        /// </summary>
        protected string m_strContent = string.Empty;

        /// <summary>
        /// True when the received checksum matched one of the two computed variants, and forced
        /// true for outgoing messages and for replies flagged by IsPoluxIVCommand.
        /// </summary>
        private bool m_bChecksumValid;

        #endregion Variables

        /// <summary>
        /// Internal, so only types in this assembly can derive. Derived constructors must call one
        /// of the Initialize overloads to fill the fields.
        /// </summary>
        internal BaseMessage()
        {
        }

        #region Proprietes

        /// <summary>
        /// Gets the command of the response
        /// </summary>
        public PoluxCommands Command
        {
            get
            {
                return m_cCommand;
            }
        }

        /// <summary>
        /// Gets as string
        /// </summary>
        public string Content
        {
            get
            {
                return m_strContent;
            }
        }

        /// <summary>
        /// Gets as int
        /// </summary>
        public int IntContent
        {
            get
            {
                // If Content is not an integer the value is null, and the .Value below throws
                // InvalidOperationException, except in the "?" case handled further down.
                int? nValue = GetIntValue(Content);
                if (m_cCommand == PoluxCommands.ReadForce)
                {
                    // Force readings are multiplied by 1.372549 and truncated toward zero by the
                    // cast, so content "100" gives 137.
                    nValue = (int)(1.372549f * nValue.Value);
                }
                // A "?" reply to this query parses to null. It is mapped to 0 so that the final
                // .Value does not throw.
                if (m_cCommand == PoluxCommands.GetMeasurementPointsDuplication
                    && Content.Equals("?"))
                {
                    nValue = 0;
                }
                return nValue.Value;

            }
        }

        /// <summary>
        /// Gets as double
        /// </summary>
        public double DoubleContent
        {
            get
            {
                // Throws InvalidOperationException when Content is not a number in
                // invariant-culture form.
                return GetDoubleValue(Content).Value;
            }
        }

        /// <summary>
        /// Gets as DateTime
        /// </summary>
        public DateTime TimeContent
        {
            get
            {
                // Returns DateTime.MinValue when Content is not exactly six HHmmss digits.
                return GetTimeValue(Content);
            }
        }

        /// <summary>
        /// Gets as DateTime
        /// </summary>
        public DateTime DateContent
        {
            get
            {
                // Returns DateTime.MinValue when Content is not exactly eight ddMMyyyy digits.
                return GetDateValue(Content);
            }
        }

        /// <summary>
        /// Gets as DetectionSlope
        /// </summary>
        public DetectionSlope DetectionSlopeContent
        {
            get
            {
                return GetDetectionSlopeValue(Content);
            }
        }

        /// <summary>
        /// Valid
        /// </summary>
        public bool IsValid
        {
            get
            {
                // All four checks must pass. A frame is rejected if it yielded no command, had
                // empty content, was too short to give a checksum, or failed the checksum
                // comparison.
                if (Command == PoluxCommands.Undefined)
                    return false;
                if (string.IsNullOrEmpty(Content))
                    return false;
                if (string.IsNullOrEmpty(m_strChecksum))
                    return false;
                if (!m_bChecksumValid)
                    return false;
                return true;
            }
        }

        /// <summary>
        /// Validity of the checksum
        /// </summary>
        internal bool IsChecksumValid
        {
            get
            {
                return m_bChecksumValid;
            }
        }

        /// <summary>
        /// Command number as string
        /// </summary>
        internal string CommandNumberString
        {
            get
            {
                // Zero-padded to three digits, so command 12 gives "012". GetChecksum sums exactly
                // this text, so its width affects every checksum.
                return string.Format("{0:000}", (int)m_cCommand);
            }
        }

        /// <summary>
        /// Checksum
        /// </summary>
        internal string Checksum
        {
            get
            {
                return m_strChecksum;
            }
        }

        /// <summary>
        /// True when it is POLUX-IV a command or a response
        /// </summary>
        internal bool IsPoluxIVCommand
        {
            get
            {
                // Only these two commands are flagged. Initialize uses the flag to accept their
                // replies without a matching checksum.
                if (Command == PoluxCommands.WaitPoluxIVMeasurement)
                    return true;
                if (Command == PoluxCommands.SendPoluxIVCode)
                    return true;

                return false;
            }
        }

        #endregion Proprietes

        #region Methodes de classe

        /// <summary>
        /// Init
        /// </summary>
        /// <param name="p_strResponse"></param>
        protected void Initialize(string p_strResponse)
        {
            // The command prefix is parsed only when the first character is a digit. Otherwise the
            // whole frame except the last two characters becomes content. The first character is
            // read before the length check, so the string must not be empty.
            int nCommandLength = 3;
            if (p_strResponse[0] < '0' || p_strResponse[0] > '9')
                nCommandLength = 0;

            // Frames under six characters leave command, content and checksum at their defaults,
            // so IsValid stays false.
            if (p_strResponse.Length >= 6)
            {
                // The parsed number is cast to the enum with no range check. A prefix that starts
                // with a digit but is not an integer, such as "1A2", makes .Value throw.
                if (nCommandLength > 0)
                    m_cCommand = (PoluxCommands)GetIntValue(p_strResponse.Substring(0, nCommandLength)).Value;
                else
                    m_cCommand = PoluxCommands.Undefined;

                // For example, "012ABC59" gives command 12, content "ABC" and checksum "59".
                m_strContent = p_strResponse.Substring(
                    nCommandLength,
                    p_strResponse.Length - nCommandLength - 2);
                m_strChecksum = p_strResponse.Substring(
                    p_strResponse.Length - 2,
                    2);
            }

            //Traitement des réponses non standard POLUX-IV
            if (p_strResponse == " 012 00261")
            {
                // This exact reply starts with a space, so no command was parsed from it. The
                // command is assigned here so that IsPoluxIVCommand becomes true.
                m_cCommand = PoluxCommands.WaitPoluxIVMeasurement;
            }
            // A reply that starts with "02 ", has at least 37 characters and has spaces at
            // positions 6, 13, 15, 20, 24, 28, 32 and 36 is given this command. This replaces the
            // number parsed from its prefix.
            if (p_strResponse.StartsWith("02 ")
                && p_strResponse.Length >= 37
                && p_strResponse[6] == ' '
                && p_strResponse[13] == ' '
                && p_strResponse[15] == ' '
                && p_strResponse[20] == ' '
                && p_strResponse[24] == ' '
                && p_strResponse[28] == ' '
                && p_strResponse[32] == ' '
                && p_strResponse[36] == ' ')
            {
                m_cCommand = PoluxCommands.SendPoluxIVCode;
            }

            // Sums the three-digit command number and the content, but not a code string. For
            // example, "012" plus "ABC" gives 147 + 198 = 345 = 0x159, so the checksum is "59".
            string strChecksum = GetChecksum(
                0,
                CommandNumberString,
                m_strContent);

            m_bChecksumValid = strChecksum.CompareTo(m_strChecksum) == 0;

            // If the plain sum does not match, the same sum starting from 12 is tried, so a frame
            // passes with either variant.
            if (!m_bChecksumValid)
            {
                strChecksum = GetChecksum(
                    12,
                    CommandNumberString,
                    m_strContent);

                m_bChecksumValid = strChecksum.CompareTo(m_strChecksum) == 0;
            }

            // The non-standard POLUX-IV replies above carry no checksum of their own.
            if (IsPoluxIVCommand)
                m_bChecksumValid = true;
        }

        /// <summary>
        /// Builds an outgoing message. The stored checksum covers the command number, p_strCode and
        /// the content, and it is marked valid without any comparison. p_strCode itself is not
        /// stored.
        /// </summary>
        protected void Initialize(PoluxCommands p_cCommand, string p_strCode, string p_strContent)
        {
            m_cCommand = p_cCommand;
            m_strContent = p_strContent;
            m_strChecksum = GetChecksum(
                0,
                CommandNumberString,
                p_strCode,
                p_strContent);

            m_bChecksumValid = true;
        }

        #endregion Methodes de classe

        #region Methodes statiques

        /// <summary>
        /// Permet de convertir une string en int.Si erreur retourne null.
        /// </summary>
        internal static int? GetIntValue(string p_strValue)
        {
            // Any parse failure, including null, empty, non-numeric or overflowing text, is
            // swallowed and reported as null.
            int? nValue = null;
            try
            {
                nValue = int.Parse(p_strValue, CultureInfo.InvariantCulture);
            }
            catch
            {
            }

            return nValue;
        }

        /// <summary>
        /// Permet de convertir une string en double.Si erreur retourne null.
        /// </summary>
        internal static double? GetDoubleValue(string p_strValue)
        {
            double? dValue = null;
            try
            {
                // Any parse failure is swallowed and reported as null.
                dValue = double.Parse(p_strValue, CultureInfo.InvariantCulture);
            }
            catch
            {
            }

            return dValue;
        }

        internal static DateTime GetTimeValue(string p_strValue)
        {
            DateTime dtValue = DateTime.MinValue;
            try
            {
                // ParseExact needs exactly six digits: "143005" is read as 14:30:05, while "1430"
                // fails.
                dtValue = DateTime.ParseExact(
                    p_strValue,
                    TIME_FORMAT,
                    CultureInfo.InvariantCulture);
            }
            catch
            {
            }

            return dtValue;
        }

        internal static DateTime GetDateValue(string p_strValue)
        {
            // Needs exactly eight digits: a two-digit day, a two-digit month and a four-digit
            // year.
            DateTime dtValue = DateTime.MinValue;
            try
            {
                dtValue = DateTime.ParseExact(
                    p_strValue,
                    DATE_FORMAT,
                    CultureInfo.InvariantCulture);
            }
            catch
            {
            }

            return dtValue;
        }

        internal static DetectionSlope GetDetectionSlopeValue(string p_strValue)
        {
            // Parsing is left entirely to the DetectionSlope constructor.
            return new DetectionSlope(p_strValue);
        }

        internal static string GetChecksum(int p_nStartValue, params string[] p_arstrValues)
        {
            // Adds the UTF-16 code of every character of all parts in order, starting from
            // p_nStartValue, and keeps the last two hex digits. A sum of 300 = 0x12C gives "2C",
            // and 10 gives "0A" because X2 pads to two digits.
            int nValue = p_nStartValue;
            foreach (string str in p_arstrValues)
            {
                for (int i = 0; i < str.Length; i++)
                {
                    char chLetter = str[i];
                    nValue = nValue + Convert.ToInt32(chLetter, CultureInfo.InvariantCulture);
                }
            }

            string strChecksum = string.Format("{0:X2}", nValue);
            return strChecksum.Substring(strChecksum.Length - 2, 2);
        }

        #endregion Methodes statiques
    }
}
