/*
 * Builds outgoing device commands and renders them as the text written to the port. Each
 * constructor formats its argument into fixed-width content and calls the base Initialize with a
 * code from GetCode. GetCode uses the static PoluxCode for command numbers below 101 and a fixed
 * code otherwise. CommandString joins command number, code, content and checksum, except for
 * SendPoluxIVCode, which has its own framing.
 */
using System;
using System.Globalization;
using System.Text;
using WELRINEX.Polux.Measurement;
using WELRINEX.Polux.Localization;

namespace WELRINEX.Polux.Communication
{
    public class PoluxCommand : BaseMessage
    {
        #region Propriétés

        /// <summary>
        /// Static, so one value is shared by every command in the process. Changing it affects all
        /// commands rendered afterwards.
        /// </summary>
        private static string m_strPoluxCode = "ABCDEF";

        public static string PoluxCode
        {
            get
            {
                return m_strPoluxCode;
            }
            set
            {
                m_strPoluxCode = value;
            }
        }

        internal static bool IsPoluxCodeSimulation
        {
            get
            {
                return GetIsPoluxCodeSimulation(PoluxCode);
            }
        }

        /// <summary>
        /// Gets the command code.
        /// </summary>
        internal string Code
        {
            get
            {
                // Recomputed on each read, so it follows the current PoluxCode rather than the one
                // used for the stored checksum.
                return GetCode(Command);
            }
        }

        /// <summary>
        /// Gets the command ready to send in the port.
        /// </summary>
        internal string CommandString
        {
            get
            {
                // This frame is "1", then character 0x15, then the code, then the sum of the
                // code's character codes plus 70 as five zero-padded digits. With "ABCDEF" that is
                // 405 + 70 = 475, written "00475".
                if (Command == PoluxCommands.SendPoluxIVCode)
                {
                    System.Text.StringBuilder sbC = new System.Text.StringBuilder();
                    int checksum = 70;
                    foreach (char c in PoluxCode)
                    {
                        checksum += c;
                    }
                    sbC.Append('1');
                    sbC.Append('\x15');
                    sbC.Append(PoluxCode);
                    //Checksum
                    sbC.AppendFormat("{0:00000}", checksum);
                    return sbC.ToString();
                }
                
                StringBuilder sb = new StringBuilder();

                sb.Append(CommandNumberString);
                sb.Append(Code);
                sb.Append(Content);
                // The checksum is recomputed from the current code instead of being read from the
                // stored Checksum property.
                sb.Append(GetChecksum(0, CommandNumberString, Code, Content));

                return sb.ToString();
            }
        }

        /// <summary>
        /// Gets the length of the expected response.
        /// </summary>
        internal int ExpectedResponseLength
        {
            get
            {
                // Only these three commands have a fixed length; every other command reports 0.
                switch (Command)
                {
                    case PoluxCommands.GetMeasurement:
                        return 811;
                    case PoluxCommands.GetScrewMeasurement:
                        return 4000;
                    case PoluxCommands.SendPoluxIVCode:
                        return 56;
                    default:
                        return 0;
                }
            }
        }

        #endregion Propriétés

        #region Constructeurs

        public PoluxCommand(PoluxCommands p_cCommand)
        {
            Initialize(p_cCommand, GetCode(p_cCommand), string.Empty);
        }

        public PoluxCommand(PoluxCommands p_cCommand, string p_strContent)
        {
            Initialize(p_cCommand, GetCode(p_cCommand), p_strContent);
        }

        public PoluxCommand(PoluxCommands p_cCommand, int p_nContent)
        {
            // Zero-pads to the width from GetIntLength: SetSpinsLength with 5 gives "05", and a
            // default-width command with 7 gives "007". Wider values are not cut, so 1234 stays
            // "1234".
            String strFormat = "{0:" + new string('0', GetIntLength(p_cCommand)) + "}";

            Initialize(
                p_cCommand,
                GetCode(p_cCommand),
                string.Format(CultureInfo.InvariantCulture, strFormat, p_nContent));
        }

        public PoluxCommand(PoluxCommands p_cCommand, double p_dContent)
        {
            // Positive values get five integer digits and negative values a sign plus four, so
            // both are eleven characters. For example, 12.5 gives "00012.50000" and -12.5 gives
            // "-0012.50000".
            Initialize(
                p_cCommand,
                GetCode(p_cCommand),
                string.Format(
                    CultureInfo.InvariantCulture, "{0:00000.00000;-0000.00000}", p_dContent));
        }

        public PoluxCommand(PoluxCommands p_cCommand, DateTime p_dtValue)
        {
            string strFormat = String.Empty;
            // Date commands use ddMMyyyy and time commands use HHmmss, the same formats
            // BaseMessage uses to parse replies.
            switch (p_cCommand)
            {
                case PoluxCommands.SetDate:
                case PoluxCommands.SetCalibrationDate:
                    strFormat = DATE_FORMAT;
                    break;

                case PoluxCommands.SetTime:
                case PoluxCommands.SetCalibrationTime:
                    strFormat = TIME_FORMAT;
                    break;
            }

            strFormat = "{0:" + strFormat + "}";

            Initialize(
                p_cCommand,
                GetCode(p_cCommand),
                string.Format(
                    CultureInfo.InvariantCulture, strFormat, p_dtValue));
        }

        #endregion Constructeurs

        #region Methodes privees

        /// <summary>
        /// Gets the length of the desired command's content as int.
        /// </summary>
        /// <param name="p_cCommand"></param>
        private int GetIntLength(PoluxCommands p_cCommand)
        {
            int nLength = 0;
            switch (p_cCommand)
            {
                case PoluxCommands.SetSerialNumber:
                case PoluxCommands.SetAutoSwitchOffTime:
                    nLength = 4;
                    break;

                case PoluxCommands.SetSpinsLength:
                    nLength = 2;
                    break;

                default:
                    nLength = 3;
                    break;
            }

            return nLength;
        }

        /// <summary>
        /// Gets the desired command's code, matching to POLUX standard.
        /// </summary>
        private string GetCode(PoluxCommands p_cCommand)
        {
            // Command numbers below 101 take the configurable static code; numbers from 101 upward
            // use the fixed code.
            if (((int)p_cCommand) < 101)
            {
                return PoluxCode;
            }
            else
            {
                return "123A56";
            }
        }

        public static bool GetIsPoluxCodeSimulation(string p_strCode)
        {
            // Case-insensitive comparison with the code text, using ToUpper under the current
            // culture.
            return p_strCode.ToUpper().Equals("-TEST-");
        }

        #endregion Methodes privees
    }
}
