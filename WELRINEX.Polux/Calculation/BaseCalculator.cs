using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace WELRINEX.Polux.Calculation
{
    /// <summary>
    /// Base class for the calculation
    /// </summary>
    public abstract class BaseCalculator
    {
        // No special character is accepted because QR code must be displayed in a url where no special character are accepted
        private const String ALLOWED_PASSWORD_CHARS = @"0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

        /// <summary>
        /// Dertermins if the password is valid
        /// </summary>
        /// <param name="p_strValue">Password</param>
        /// <returns>Boolean indicating if the password is valid</returns>
        public Boolean GetIsPasswordValid(String p_strValue)
        {
            if (String.IsNullOrWhiteSpace(p_strValue))
            {
                return false;
            }

            // The code must be exactly 8 characters, each a digit or an uppercase letter.
            // Lowercase letters are rejected.
            Regex l_r = new Regex("^[0-9A-Z]{8}$");
            if (!l_r.Match(p_strValue).Success)
            {
                return false;
            }

            // Check if it exists an obsolete password corresponding
            if (GetCalculationParameterFromExistingPassword(p_strValue).HasValue)
            {
                return true;
            }

            // If it don't exists, then check if this is part for the current multi loop method
            // On first character contain the parameter ID for current loop as parameter ID are zero indexed
            if (!GetCalcParameterFromPassword(p_strValue).HasValue)
            {
                return false;
            }

            Int64 l_lSeed = 0; //For length up to 6
            String l_strCheck;
            // The seed is the sum of each character's code multiplied by its 1-based position,
            // over the first 6 characters. For example, "AB" gives 65*1 + 66*2 = 197.
            for (Int32 l_i = 0; l_i < p_strValue.Length - 2; l_i++)
            {
                l_lSeed += p_strValue[l_i] * (l_i + 1);
            }
            // The last two base-36 digits of the seed must equal the last two characters of the
            // code. For example, a seed of 197 encodes to "5H".
            var l_strValidation = this.Base36Encode(l_lSeed, 2);
            l_strCheck = l_strValidation.Substring(l_strValidation.Length - 2);
            l_strValidation = p_strValue.Substring((p_strValue.Length - 2));

            return l_strCheck.Equals(l_strValidation);
        }

        /// <summary>
        /// Get the current multi loop calculation parameter.
        /// 'Current' because this concept may be temporary defined for facilitating Polux update from one generation to next(which includes new calculation parameters)
        /// </summary>
        /// <param name="p_strPassword">Password</param>
        /// <returns>CalcParameter</returns>
        public CalcParameterIDs? GetCalcParameterFromPassword(String p_strPassword)
        {
            if (String.IsNullOrWhiteSpace(p_strPassword))
            {
                return null;
            }

            // Check if it exists an obsolete password corresponding, because generic password mask is the same for current multi loop method.
            var l_cCalcParameterID = GetCalculationParameterFromExistingPassword(p_strPassword);
            // Codes from the fixed list take priority, because they share the same 8-character
            // shape as computed codes.
            if (l_cCalcParameterID.HasValue)
            {
                return l_cCalcParameterID;
            }
            else
            {
                char l_chLoopId = p_strPassword[0];
                int l_nArrayIndex = ((l_chLoopId <= '9') ? (l_chLoopId - '0') : (l_chLoopId - 'A' + 10));
                //Check ID
                if ((l_nArrayIndex < 0) || (l_nArrayIndex >= Enum.GetValues(typeof(CalcParameterIDs)).Length))
                {
                    return null;
                }
                else
                {
                    // This cast assumes the CalcParameterIDs values are 0, 1, 2 and so on with no
                    // gaps.
                    return (CalcParameterIDs)l_nArrayIndex;
                }
            }
        }

        //UseSecurity depends only on password second chararcter
        public Boolean GetUseSecurityFromPassword(String p_strPassword)
        {
            // An invalid code never enables security.
            if (!GetIsPasswordValid(p_strPassword))
            {
                return false;
            }

            var l_bSecurityParamFromExistingPassword = GetIsSecurityFromExistingPassword(p_strPassword);
            if (l_bSecurityParamFromExistingPassword.HasValue)
            {
                return l_bSecurityParamFromExistingPassword.Value;
            }

            // Bit 0 of the second character's base-36 value is the security flag, so odd digits
            // such as '1' and '3' and letters such as 'B' (11) turn it on.
            return (ALLOWED_PASSWORD_CHARS.IndexOf(p_strPassword[1]) & ((Int32)PasswordOptionFlags.UseSecurity)) == (Int32)PasswordOptionFlags.UseSecurity;
        }

        /// <summary>
        /// Get if the security flag has to be checked by the method below only for obsolete passwords
        /// </summary>
        /// <param name="p_strPassword">Existing password supposed to be obsolete</param>
        /// <returns>Boolean indicate if password correspond to an obsolete password and if UseSecurity</returns>
        private Boolean? GetIsSecurityFromExistingPassword(String p_strPassword)
        {
            if (!GetCalculationParameterFromExistingPassword(p_strPassword).HasValue)
            {
                return null;
            }

            // Only these listed legacy codes turn security on, and every other legacy code turns
            // it off.
            switch (p_strPassword)
            {
                case "Z5E9A9AA":
                case "2K6GQK79":
                case "SVMXGY9C":
                case "ZBBU55VD":
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Gets the calculation parameter of an obsolete password. Legacy from PocketPolux grading tables initialisation method.
        /// </summary>
        /// <param name="p_strPassword">Password</param>
        /// <returns>The calculation parameter, or null if the password is not an obsolete one</returns>
        private CalcParameterIDs? GetCalculationParameterFromExistingPassword(String p_strPassword)
        {
            switch (p_strPassword)
            {
                //Group 1, France Before Ascension
                case "AL6BO2SK":
                case "JQ0Z7RWP":
                case "YXT4U6SY":
                case "3EHK7XWP":
                case "1UD6IS9E":
                    return CalcParameterIDs.FranceBeforeAscension;

                //Group 3, France Maintenance
                case "VWF2H7QZ":
                case "SF24UMVZ":
                    return CalcParameterIDs.FranceMaintenance;

                //Group 4, France On Stock
                case "80QUX3UC":
                case "7H62E7IX":
                    return CalcParameterIDs.FranceOnStock;

                //Group 6, Generic Without Radiata
                case "T2J6JAQV":
                case "TC5MAHQR":
                case "FJZXYAVT":
                    return CalcParameterIDs.Generic;

                //Group 7, Germany with and Without Radiata
                case "I83AGKAA":
                case "0C2WGON6":
                case "7BMZ9YEW":
                case "Z5E9A9AA":
                case "T9PP7WMF":
                case "2K6GQK79":
                case "SVMXGY9C":
                case "ZBBU55VD":
                    return CalcParameterIDs.Germany;

                //Group 8, Hard and Soft Wood with and without SWISS Radiata
                case "DWX4CUCX":
                case "Q3T95YN3":
                    return CalcParameterIDs.HardAndSoftWood;

                //Group 9, Hard Wood 25% with Radiata
                case "47TMR27Z":
                    return CalcParameterIDs.HardWood25;

                //Group 10, Hard and Soft wood with and without Radiata
                case "TK69Y8TU":
                case "HFFV3C2D":
                    return CalcParameterIDs.HardAndSoftWood;

                //Group 15, Multivariate with or without radiata
                case "MGR33CQU":
                case "UG3TDBU4":
                case "GWXL8VQT":
                case "9Q03CBWU":
                case "NKN7N5PG":
                case "SZ6Z2QFM":
                case "JE77XHLW":
                case "ZPMGKQSR":
                case "38MA3L44":
                case "LVGY7XQJ":
                case "GKW5CLGT":
                case "N5PCGBHH":
                    return CalcParameterIDs.Multivariate;

               //Group 12,  SWITZERLAND, use only in 2P
                case "QYP6977Q":
                case "SQ3B3YN2":
                    return CalcParameterIDs.Switzerland;

                default:
                    return null;
            }
        }

        private string Base36Encode(Int64 p_lInput, int p_nMinCharsCount = 1)
        {
            // Negative input is rejected because % and / would give negative digit indices.
            if (p_lInput < 0)
                throw new ArgumentOutOfRangeException("p_lInput", p_lInput, "Input cannot be negative");

            char[] l_arrChars = ALLOWED_PASSWORD_CHARS.ToCharArray();
            var l_stWriteDigits = new Stack<char>();
            // Zero pushes no digits, so only the padding below produces "0".
            while (p_lInput != 0)
            {
                l_stWriteDigits.Push(l_arrChars[(p_lInput % 36)]);  //prepend
                p_lInput /= 36;
            }

            // The result is left-padded with '0' up to the minimum length, for example 5 with a
            // minimum of 2 becomes "05". A stack pops in reverse, so the most significant digit
            // comes first.
            for (var i = l_stWriteDigits.Count; i < p_nMinCharsCount; i++)
            {
                l_stWriteDigits.Push('0');
            }
            return new string(l_stWriteDigits.ToArray());
        }

        /// <summary>
        /// Existing flags for passwords
        /// </summary>
        [Flags]
        private enum PasswordOptionFlags
        {
            UseSecurity = 0x0001
        }
    }
}
