/*
 * Scrambles and unscrambles strings with a position-dependent substitution over printable ASCII,
 * or over digits plus uppercase letters. Encryption first reorders the characters with MixChars.
 * It then replaces each one through GetEncryptedChar, whose table position is shifted by the
 * running sum of the character codes already handled. Decryption reverses the lookup with
 * GetDecryptedChar, rebuilds the same running sum from the recovered characters, and finally
 * restores the order with UnMixChars. Both directions read the same static tables, so a string
 * must be decrypted in the mode it was encrypted with.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace EncryptDecrypt
{
    class NonExtendedASCIIEncryptDecrypt
    {
        /// <summary>
        /// Table for the printable mode: position n stands for character code 32 + n, before the
        /// offset is added, across 95 positions.
        /// </summary>
        private static List<byte> m_arbNonExtendedASCII;
        /// <summary>
        /// Table for the digits-and-uppercase mode: position n stands for code 55 + n. Digits are
        /// first raised by 7 so that '0'..'9' and 'A'..'Z' fill 36 consecutive positions.
        /// </summary>
        private static List<byte> m_arbOnlyDigitAndUpper;

        static NonExtendedASCIIEncryptDecrypt()
        {
            // Decryption finds positions with IndexOf, which returns the first match, so round
            // trips depend on every value in a table appearing only once.
            m_arbNonExtendedASCII = new List<byte>() { 62, 97, 43, 96, 44, 57, 81, 55, 66, 36, 33, 78, 92, 77, 87, 54, 73, 74, 117, 76, 41, 118, 64, 93,
                                                       67, 122, 116, 50, 58, 53, 79, 104, 70, 40, 111, 82, 107, 100, 75, 86, 42, 32, 91, 112, 108,
                                                       103, 113, 71, 52, 109, 114, 84, 110, 119, 106, 89, 123, 68, 34, 51, 37, 88, 98, 85, 38, 72,
                                                       101, 59, 94, 49, 48, 46, 120, 124, 60, 90, 99, 80, 61, 115, 63, 56, 83, 45, 69, 121, 95,
                                                       35, 47, 65, 102, 105, 126, 125, 39 };
            m_arbOnlyDigitAndUpper = new List<byte>() { 67, 60, 70, 56, 89, 66, 88, 59, 68, 63, 76, 55, 72, 75, 86, 58, 82, 74, 81, 62, 78, 71,
                                                        90, 77, 61, 85, 87, 64, 84, 73, 79, 57, 80, 65, 83, 69 };
        }

        /// <summary>
        /// Input codes must be at least 32, because a lower code at offset 0 gives a negative index
        /// that the modulo leaves negative. Example: "AB" mixes to "AB". 'A' uses index 33 and the
        /// offset becomes 65; 'B' then uses (34 + 65) % 95 = 4.
        /// </summary>
        internal static string EncryptNonExtendedASCIIString(string p_strValue)
        {
            string l_strMixedChars = MixChars(p_strValue);
            StringBuilder l_sbEncryptedString = new StringBuilder();
            int l_nOffset = 0;

            foreach (char l_cChar in l_strMixedChars)
            {
                l_sbEncryptedString.Append(GetEncryptedChar(l_cChar, l_nOffset, false));
                // The offset sums plain characters, so decryption can only rebuild it from
                // characters it has already decoded; one wrong character corrupts all that follow.
                l_nOffset += l_cChar;
            }

            return l_sbEncryptedString.ToString();
        }

        internal static string DecryptNonExtendedASCIIString(string p_strValue)
        {
            StringBuilder l_sbDecryptedString = new StringBuilder();
            char l_cDecryptedChar;
            int l_nOffset = 0;

            foreach (char l_cChar in p_strValue)
            {
                l_cDecryptedChar = GetDecryptedChar(l_cChar, l_nOffset, false);
                l_sbDecryptedString.Append(l_cDecryptedChar);
                l_nOffset += l_cDecryptedChar;
            }

            // Characters were decoded in mixed order, so the original order is restored only after
            // all of them are recovered.
            return UnMixChars(l_sbDecryptedString.ToString());
        }

        internal static string EncryptOnlyDigitAndUpperString(string p_strValue)
        {
            string l_strMixedChars = MixChars(p_strValue);

            StringBuilder l_sbEncryptedString = new StringBuilder();
            int l_nOffset = 0;

            foreach (char l_cChar in l_strMixedChars)
            {
                // The lookup works in a gap-free code space: digits are raised by 7 to sit just
                // below 'A', and any encrypted code below 'A' is lowered by 7 again.
                char l_cCharToEncrypt = l_cChar;

                /*---Add the 7 chars between 9 and A---*/
                if (l_cCharToEncrypt < 'A')
                    l_cCharToEncrypt += (char)7;
                /*---------------------------------------*/

                char l_cEncryptedChar = GetEncryptedChar(l_cCharToEncrypt, l_nOffset, true);

                /*---Remove the 7 chars between 9 and A---*/
                if (l_cEncryptedChar < 'A')
                    l_cEncryptedChar -= (char)7;
                /*------------------------------------------*/

                l_sbEncryptedString.Append(l_cEncryptedChar);
                // The offset adds the unshifted input character, and decryption adds the character
                // after lowering it, so both sides stay in step.
                l_nOffset += l_cChar;
            }

            return l_sbEncryptedString.ToString();
        }

        internal static string DecryptOnlyDigitAndUpperString(string p_strValue)
        {
            StringBuilder l_sbDecryptedString = new StringBuilder();
            int l_nOffset = 0;

            foreach (char l_cChar in p_strValue)
            {
                // Encrypted digits are raised by 7 before the lookup, reversing the lowering done
                // when encrypting.
                char l_cCharToDecrypt = l_cChar;

                /*---Add the 7 chars between 9 and A---*/
                if (l_cCharToDecrypt < 'A')
                    l_cCharToDecrypt += (char)7;
                /*---------------------------------------*/

                char l_cDecryptedChar = GetDecryptedChar(l_cCharToDecrypt, l_nOffset, true);

                /*---Remove the 7 chars between 9 and A---*/
                if (l_cDecryptedChar < 'A')
                    l_cDecryptedChar -= (char)7;
                /*------------------------------------------*/

                l_sbDecryptedString.Append(l_cDecryptedChar);
                l_nOffset += l_cDecryptedChar;
            }

            return UnMixChars(l_sbDecryptedString.ToString());
        }

        private static char GetEncryptedChar(char p_cToEncrypt, int p_nOffset, bool p_bOnlyDigitAndUpper)
        {
            List<byte> l_arbCurrentTable = p_bOnlyDigitAndUpper ? m_arbOnlyDigitAndUpper : m_arbNonExtendedASCII;
            int l_nIndex = p_cToEncrypt - ((p_bOnlyDigitAndUpper) ? 55 : 32);
            l_nIndex += p_nOffset;
            // Wraps the growing offset around the table length; index 99 in the 95-entry table
            // becomes 4.
            l_nIndex %= l_arbCurrentTable.Count;

            return (char)l_arbCurrentTable[l_nIndex];
        }

        private static char GetDecryptedChar(char p_cToDecrypt, int l_nOffset, bool p_bOnlyDigitAndUpper)
        {
            List<byte> l_arbCurrentTable = p_bOnlyDigitAndUpper ? m_arbOnlyDigitAndUpper : m_arbNonExtendedASCII;
            int l_nIndex = l_arbCurrentTable.IndexOf((byte)p_cToDecrypt);
            l_nIndex -= l_nOffset;

            // The C# remainder keeps the sign of the dividend, so a negative result is brought
            // into range by adding the table length: -3 becomes 92 in the 95-entry table.
            l_nIndex %= l_arbCurrentTable.Count;
            if (l_nIndex < 0)
                l_nIndex = l_arbCurrentTable.Count + l_nIndex;

            return (char)(l_nIndex + ((p_bOnlyDigitAndUpper) ? 55 : 32));
        }

        private static string MixChars(string p_strValue)
        {
            StringBuilder l_sbMixedString = new StringBuilder();

            // Interleaves characters from both ends, so "abcde" becomes "aebdc". The length check
            // stops the second append for odd lengths, where the middle character would otherwise
            // be added twice.
            for (int i = 0; i < p_strValue.Length; i += 2)
            {
                l_sbMixedString.Append(p_strValue[i / 2]);
                if (l_sbMixedString.Length < p_strValue.Length)
                    l_sbMixedString.Append(p_strValue.Substring(p_strValue.Length - i / 2 - 1, 1));
            }

            return l_sbMixedString.ToString();
        }

        private static string UnMixChars(string p_strValue)
        {
            StringBuilder l_sbUnMixedString = new StringBuilder();
            StringBuilder l_sbTemp = new StringBuilder();

            // Even positions hold the front half in order and odd positions hold the back half
            // reversed, so odd characters are inserted at the front of the buffer: "aebdc" gives
            // "abc" + "de".
            for (int i = 0; i < p_strValue.Length; i++)
            {
                if (i % 2 == 0)
                    l_sbUnMixedString.Append(p_strValue[i]);
                else
                    l_sbTemp.Insert(0, p_strValue.Substring(i, 1));
            }

            l_sbUnMixedString.Append(l_sbTemp);

            return l_sbUnMixedString.ToString();
        }
    }
}
