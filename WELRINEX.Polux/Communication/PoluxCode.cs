using System;
using System.Globalization;
using System.Text;

namespace WELRINEX.Polux.Communication
{
    /// <summary>
    /// Parses a voucher code. Codes starting with the limited header carry an encrypted expiry
    /// month and measurement allowance; any other code is unlimited.
    /// </summary>
    public class PoluxCode
    {
        private readonly DateTime BASE_DATE = new DateTime(2017, 1, 1);

        private const string CHAR_LIST = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

        private const char LIMITED_HEADER = '#';

        private const int DEFAULT_COMMERCIAL_MARGIN = 0;

        public string Code { get; private set; }
        public bool IsLimited { get; private set; }
        public int? CounterLimit { get; private set; }
        public DateTime? TimeLimit { get; private set; }
        public bool IsError { get; private set; }

        public PoluxCode(string p_strCode)
        {
            // The code is uppercased first so that lowercase codes decode the same way. A null
            // code throws here, and an empty one throws on the header check.
            Code = p_strCode.ToUpperInvariant();

            if (Code[0] == LIMITED_HEADER) //# 0 00 2500 00     
            {
                IsLimited = true;
                CounterLimit = 0;
                TimeLimit = BASE_DATE;
                string strDecrypt = EncryptDecrypt.NonExtendedASCIIEncryptDecrypt.DecryptOnlyDigitAndUpperString(Code.Substring(1));
                string chChecksum = GetChecksum(strDecrypt.Substring(0, strDecrypt.Length - 1));
                // Parsing continues after a checksum mismatch, so callers must check IsError
                // before trusting the limits.
                IsError = !strDecrypt.EndsWith(chChecksum);
                int nMonth = Base36Decode(strDecrypt.Substring(0, 2));
                // Adding one month and then removing a day gives the last day of the encoded
                // month. Offset 0 gives the last day of the base month.
                TimeLimit = BASE_DATE.AddMonths(nMonth + 1).AddDays(-1);
                // Characters 2-3 hold the allowance in units of 200, so "05" gives 1000.
                CounterLimit = (Base36Decode(strDecrypt.Substring(2, 2))) * 200;
            }
            else
            {
                IsLimited = false;
                CounterLimit = null;
                TimeLimit = null;
                IsError = false;
            }

        }

        /// <summary>
        /// Generate a code based on the following structure: #MMNNx
        /// Where # is the limited code header, MM are the months since base year (2017),
        /// NN are the measurements allowed (the counter is multiplied by 200),
        /// x is the CheckSum to validate the code between each of this letters: Chars = MM + NN
        /// </summary>
        public static string GenerateVoucherCode(int p_nLimitDateYear, int p_nLimitDateMonth, int p_nMeasurementCount)
        {
            StringBuilder sb = new StringBuilder();

            //Get the base date
            DateTime dtBaseDate = new DateTime(2017, 1, 1);
            //Generate the expiration date
            DateTime dtExpDate = new DateTime(p_nLimitDateYear, p_nLimitDateMonth, 1);

            string baseYear = Base36Encode(
                                                ((dtExpDate.Year - dtBaseDate.Year) * 12) +
                                                    (dtExpDate.Month - dtBaseDate.Month), 2);

            sb.Append(baseYear);

            // Integer division drops the remainder: 450 measurements encode as 2 and decode as
            // 400. Both two-character fields must stay below 1296 (36²), because decoding reads
            // fixed positions.
            string measurementCounter = Base36Encode((p_nMeasurementCount / 200), 2);

            sb.Append(measurementCounter);

            sb.Append(GetChecksum(sb.ToString()));

            return LIMITED_HEADER + EncryptDecrypt.NonExtendedASCIIEncryptDecrypt.EncryptOnlyDigitAndUpperString(sb.ToString());
        }

        public int? GetRemainingMeasurements(int p_nMeasurementsCounter, int p_nMargin = DEFAULT_COMMERCIAL_MARGIN)
        {
            if (!CounterLimit.HasValue)
            {
                return null;
            }
            // The result goes negative once the counter passes the limit plus the margin.
            return (CounterLimit.Value - p_nMeasurementsCounter + p_nMargin);
        }

        /// <summary>
        /// Get the remaining bonus pieces
        /// Input: index, Marge
        /// Return: remaining pieces
        /// </summary>
        public int? GetRemainingMeasurements(string p_strMeasurementIndex, int p_nMargin = DEFAULT_COMMERCIAL_MARGIN)
        {
            if (!CounterLimit.HasValue)
            {
                return null;
            }
            else
            {
                // The first two characters of the index are skipped and the rest is parsed as an
                // invariant integer, so "AB150" gives 150.
                int nIndex = Convert.ToInt32(p_strMeasurementIndex.Substring(2, p_strMeasurementIndex.Length - 2), CultureInfo.InvariantCulture);
                
                return (CounterLimit.Value - nIndex + p_nMargin);
            }
        }

        /// <summary>
        /// Calculate the days to expire
        /// </summary>
        /// <param name="p_dtToCompare"></param>
        /// <returns></returns>
        public int? GetRemainingDays(DateTime p_dtToCompare)
        {
            if (!TimeLimit.HasValue)
            {
                return null;
            }
            // Convert.ToInt32 rounds the fractional day count to the nearest integer, with ties
            // going to even. The result is negative after expiry.
            return Convert.ToInt32((TimeLimit.Value - p_dtToCompare).TotalDays);
        }

        private static string GetChecksum(string p_strInput)
        {
            long lChecksum = 0;
            foreach (char c in p_strInput)
            {
                lChecksum += c;
            }
            string checksum = Base36Encode(lChecksum);
            // Only the last base-36 digit is kept, which equals the character-code sum modulo 36.
            return checksum.Substring(checksum.Length - 1, 1);
        }

        /// <summary>
        /// Based on Base36Encode basic code, this is reversed from Microsoft Docus
        /// https://docs.microsoft.com/en-us/dotnet/api/system.convert.toint32?view=netframework-4.7.2
        /// </summary>
        private int Base36Decode(string p_strInput)
        {
            char[] charArray = p_strInput.ToUpperInvariant().ToCharArray();
            // The string is reversed so the digit at index i has weight 36^i. For example, "1A"
            // decodes to 1×36+10 = 46.
            Array.Reverse(charArray);
            string strInput = new string(charArray);
            long result = 0;
            int nPos = 0;
            foreach (char c in strInput)
            {
                // weight of current digit (based on position)
                result += CHAR_LIST.IndexOf(c) * ((long)Math.Pow(36, nPos));

                nPos++;
            }
            return (int)result;
        }

        /// <summary>
        ///  Encodes a non-negative number in base 36 (0-9A-Z), left-padded with zeros.
        /// </summary>
        /// <param name="p_lInput"></param>
        /// <param name="p_nMinCharsCount"> 2 == 06 </param>
        private static string Base36Encode(long p_lInput, int p_nMinCharsCount = 1)
        {
            if (p_lInput < 0)
            {
                throw new ArgumentOutOfRangeException("p_lInput", p_lInput, "Input cannot be negative");
            }

            char[] clistarr = CHAR_LIST.ToCharArray();
            var result = new System.Collections.Generic.Stack<char>();
            // Digits are produced least significant first, and the stack returns them most
            // significant first. Zero skips the loop and is padded to "0".
            while (p_lInput != 0)
            {
                result.Push(clistarr[p_lInput % 36]);
                p_lInput /= 36;
            }

            for (int i = result.Count; i < p_nMinCharsCount; i++)
            {
                result.Push('0');

            }

            return new string(result.ToArray());
        }

    }
}
