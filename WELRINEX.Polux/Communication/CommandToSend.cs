/*
 * Describes one step of a command sequence: a caption, the PoluxCommand to send, whether the
 * previous step must have succeeded, and optional bounds on the integer result. Every constructor
 * funnels into Initialize. MeetsCriteria checks a result against the bounds, and
 * WrongResultMessage builds the text shown on failure, preferring a caller-supplied message over a
 * localized default.
 */
using WELRINEX.Polux.Localization;

namespace WELRINEX.Polux.Communication
{
    public class CommandToSend
    {
        #region Variables

        private PoluxCommand m_cCommand;
        private bool m_bMustPreviousSucceed;
        /// <summary>
        /// Null means no bound on that side. When both bounds are null, MustValidateResult is false
        /// and no result check applies.
        /// </summary>
        private int? m_nResultMinValue;
        private int? m_nResultMaxValue;

        private string m_strCaption = string.Empty;
        private string m_strWrongResultMessage = string.Empty;

        #endregion Variables

        /// <summary>
        /// No bounds and no custom message, so the result is never validated.
        /// </summary>
        public CommandToSend(string p_strCaption, PoluxCommand p_cCommand)
        {
            Initialize(p_strCaption, p_cCommand, false, null, null, string.Empty);
        }

        public CommandToSend(string p_strCaption, PoluxCommand p_cCommand, bool p_bMustPreviousSucceed)
        {
            Initialize(p_strCaption, p_cCommand, p_bMustPreviousSucceed, null, null, string.Empty);
        }

        /// <summary>
        /// Only a minimum is supplied, so the maximum becomes int.MaxValue. Both bounds are then
        /// set, and the default message uses the min-and-max template.
        /// </summary>
        public CommandToSend(string p_strCaption, PoluxCommand p_cCommand, bool p_bMustPreviousSucceed, int p_nResultMinValue)
        {
            Initialize(p_strCaption, p_cCommand, p_bMustPreviousSucceed, p_nResultMinValue, int.MaxValue, string.Empty);
        }

        public CommandToSend(string p_strCaption, PoluxCommand p_cCommand, bool p_bMustPreviousSucceed, int p_nResultMinValue, string p_strWrongResultMessage)
        {
            Initialize(p_strCaption, p_cCommand, p_bMustPreviousSucceed, p_nResultMinValue, int.MaxValue, p_strWrongResultMessage);
        }

        public CommandToSend(string p_strCaption, PoluxCommand p_cCommand,  bool p_bMustPreviousSucceed, int p_nResultMinValue, int p_nResultMaxValue)
        {
            Initialize(p_strCaption, p_cCommand, p_bMustPreviousSucceed, p_nResultMinValue, p_nResultMaxValue, string.Empty);
        }

        public CommandToSend(string p_strCaption, PoluxCommand p_cCommand, bool p_bMustPreviousSucceed, int p_nResultMinValue, int p_nResultMaxValue, string p_strWrongResultMessage)
        {
            Initialize(p_strCaption, p_cCommand, p_bMustPreviousSucceed, p_nResultMinValue, p_nResultMaxValue, p_strWrongResultMessage);
        }

        #region Propriétés

        internal string Caption
        {
            get
            {
                return m_strCaption;
            }
        }

        /// <summary>
        /// Gets the command instance that contains the NG bytes to send.
        /// </summary>
        internal PoluxCommand Command
        {
            get
            {
                return m_cCommand;
            }
        }

        /// <summary>
        /// Identifies if the response to the previous request must be evaluated.
        /// </summary>
        internal bool MustPreviousSucceed
        {
            get
            {
                return m_bMustPreviousSucceed;
            }
        }

        /// <summary>
        /// Identifies if the result must be validated against a minimum or maximum value.
        /// </summary>
        internal bool MustValidateResult
        {
            get
            {
                if (m_nResultMinValue.HasValue)
                    return true;

                if (m_nResultMaxValue.HasValue)
                    return true;

                return false;
            }
        }

        /// <summary>
        /// Gets the message to display when the expected result is not matched
        /// </summary>
        internal string WrongResultMessage
        {
            get
            {
                string strMessage = string.Empty;
                // A non-empty custom message always wins. Otherwise a localized template is picked
                // by which bounds are set and filled with their values; min 10 and max 20 fill the
                // min-and-max template. With no bounds and no custom message the result is empty.
                if(string.IsNullOrEmpty(m_strWrongResultMessage))
                {
                    if(m_nResultMinValue.HasValue &&  m_nResultMaxValue.HasValue)
                    {
                        strMessage = string.Format(LocalStrings.GetString("CommandToSend.WrongResultMessageMinMax"),
                            m_nResultMinValue,
                            m_nResultMaxValue);
                    }
                    else if(m_nResultMinValue.HasValue)
                    {
                        strMessage = string.Format(LocalStrings.GetString("CommandToSend.WrongResultMessageMinOnly"),
                            m_nResultMinValue);
                    }
                    else if(m_nResultMaxValue.HasValue)
                    {
                        strMessage = string.Format(LocalStrings.GetString("CommandToSend.WrongResultMessageMaxOnly"),
                            m_nResultMaxValue);
                    }
                }
                else
                {
                    strMessage = m_strWrongResultMessage;
                }
                return strMessage;
            }
        }

        #endregion Propriétés

        #region Méthodes

        /// <summary>
        /// The only place the fields are assigned. Each constructor passes its own defaults here.
        /// </summary>
        private void Initialize(string p_strCaption, PoluxCommand p_cCommand, bool p_bMustPreviousSucceed, int? p_nResultMinValue, int? p_nResultMaxValue, string p_strWrongResultMessage)
        {
            m_strCaption = p_strCaption;
            m_cCommand = p_cCommand;
            m_bMustPreviousSucceed = p_bMustPreviousSucceed;
            m_nResultMinValue = p_nResultMinValue;
            m_nResultMaxValue = p_nResultMaxValue;
            m_strWrongResultMessage = p_strWrongResultMessage;
        }

        #endregion Méthodes

        #region Méthodes internes
        /// <summary>
        /// Validate if the result valid or not.
        /// </summary>
        internal bool MeetsCriteria(int p_nValue)
        {
            // Each bound is tested only if it is set and the value is still valid. With min 10 and
            // max 20, 15 passes, 5 fails on the minimum and 25 fails on the maximum. With no
            // bounds every value passes.
            bool bValid = true;

            if (bValid && m_nResultMinValue.HasValue)
                bValid = (p_nValue >= m_nResultMinValue);

            if (bValid && m_nResultMaxValue.HasValue)
                bValid = (p_nValue <= m_nResultMaxValue);

            return bValid;
        }

        #endregion Méthodes internes
    }
}
