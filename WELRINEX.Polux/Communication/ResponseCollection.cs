using System;
using System.Collections.Generic;
using WELRINEX.Polux.Calculation;
using WELRINEX.Polux.Measurement;

namespace WELRINEX.Polux.Communication
{
    /// <summary>
    /// This is a collection of responses
    /// </summary>
    public class ResponseCollection : List<Response>
    {
        /// <summary>
        /// Gets a value indicating if there is no response that is not succeed
        /// </summary>
        public Boolean Succeed
        {
            get
            {
                // An empty collection counts as not succeeded, so no replies at all is treated as
                // a failure.
                if (this.Count == 0)
                {
                    return false;
                }

                foreach (Response l_respResponse in this)
                {
                    // A single failed or invalid response makes the whole collection fail.
                    if (!l_respResponse.IsSucceed)
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Gets the response success of the command with the specified command
        /// </summary>
        /// <param name="p_pcCommand">The command ID</param>
        /// <returns>The response succes</returns>
        public Boolean GetIsSucceed(PoluxCommands p_pcCommand)
        {
            return GetIsSucceed(p_pcCommand, 0);
        }

        /// <summary>
        /// Gets the response success of the command with the specified command and index
        /// </summary>
        /// <param name="p_pcCommand">The command ID</param>
        /// <param name="p_nIndex">The response index</param>
        /// <returns>The response succes</returns>
        public Boolean GetIsSucceed(PoluxCommands p_pcCommand, Int32 p_nIndex)
        {
            Response l_respResponse = GetResponse(p_pcCommand, p_nIndex);
            // A missing response reports false instead of throwing, whereas the content getters
            // below dereference without a null check.
            return (l_respResponse != null) && l_respResponse.IsSucceed;
        }

        /// <summary>
        /// Gets the string content of the response with the specified command
        /// </summary>
        /// <param name="p_pcCommand">The command ID</param>
        /// <returns>The string content</returns>
        public String GetStringContent(PoluxCommands p_pcCommand)
        {
            // This overload returns null when no response for the command exists.
            return this.GetResponse(p_pcCommand)?.Content;
        }

        /// <summary>
        /// Gets the string content of the response with the specified command and index
        /// </summary>
        /// <param name="p_pcCommand">The command ID</param>
        /// <param name="p_nIndex">The response index</param>
        /// <returns>The string content</returns>
        public String GetStringContent(PoluxCommands p_pcCommand, Int32 p_nIndex)
        {
            // Unlike the single-argument overload, this one throws NullReferenceException when the
            // command or index is absent.
            return GetResponse(p_pcCommand, p_nIndex).Content;
        }

        /// <summary>
        /// Gets the integer content of the response with the specified command
        /// </summary>
        /// <param name="p_pcCommand">The command ID</param>
        /// <returns>The integer content</returns>
        public Int32 GetIntContent(PoluxCommands p_pcCommand)
        {
            // This throws NullReferenceException if no response for the command is present.
            return GetResponse(p_pcCommand).IntContent;
        }

        /// <summary>
        /// Gets the integer content of the response with the specified command and index
        /// </summary>
        /// <param name="p_pcCommand">The command ID</param>
        /// <param name="p_nIndex">The response index</param>
        /// <returns>The integer content</returns>
        public Int32 GetIntContent(PoluxCommands p_pcCommand, Int32 p_nIndex)
        {
            return GetResponse(p_pcCommand, p_nIndex).IntContent;
        }

        /// <summary>
        /// Gets the double content of the response with the specified command
        /// </summary>
        /// <param name="p_pcCommand">The command ID</param>
        /// <returns>The double content</returns>
        public Double GetDoubleContent(PoluxCommands p_pcCommand)
        {
            return GetResponse(p_pcCommand).DoubleContent;
        }

        /// <summary>
        /// Gets the double content of the response with the specified command and index
        /// </summary>
        /// <param name="p_pcCommand">The command ID</param>
        /// <param name="p_nIndex">The response index</param>
        /// <returns>The double content</returns>
        public Double GetDoubleContent(PoluxCommands p_pcCommand, Int32 p_nIndex)
        {
            return GetResponse(p_pcCommand, p_nIndex).DoubleContent;
        }

        /// <summary>
        /// Gets the content of the response with the specified command
        /// </summary>
        /// <param name="p_pcCommand">The command ID</param>
        /// <returns>The content</returns>
        public DateTime GetDateContent(PoluxCommands p_pcCommand)
        {
            return GetResponse(p_pcCommand).DateContent;
        }

        /// <summary>
        /// Gets the content of the response with the specified command and index
        /// </summary>
        /// <param name="p_pcCommand">The command ID</param>
        /// <param name="p_nIndex">The response index</param>
        /// <returns>The content</returns>
        public DateTime GetDateContent(PoluxCommands p_pcCommand, Int32 p_nIndex)
        {
            return GetResponse(p_pcCommand, p_nIndex).DateContent;
        }

        /// <summary>
        /// Gets the content of the response with the specified command
        /// </summary>
        /// <param name="p_pcCommand">The command ID</param>
        /// <returns>The content</returns>
        public DateTime GetTimeContent(PoluxCommands p_pcCommand)
        {
            return GetResponse(p_pcCommand).TimeContent;
        }

        /// <summary>
        /// Gets the content of the response with the specified command and index
        /// </summary>
        /// <param name="p_pcCommand">The command ID</param>
        /// <param name="p_nIndex">The response index</param>
        /// <returns>The content</returns>
        public DateTime GetTimeContent(PoluxCommands p_pcCommand, Int32 p_nIndex)
        {
            return GetResponse(p_pcCommand, p_nIndex).TimeContent;
        }

        /// <summary>
        /// Gets the content of the response with the specified command
        /// </summary>
        /// <param name="p_pcCommand">The command ID</param>
        /// <returns>The content</returns>
        public DetectionSlope GetDetectionSlopeContent(PoluxCommands p_pcCommand)
        {
            return GetResponse(p_pcCommand).DetectionSlopeContent;
        }

        /// <summary>
        /// Gets the content of the response with the specified command and index
        /// </summary>
        /// <param name="p_pcCommand">The command ID</param>
        /// <param name="p_nIndex">The response index</param>
        /// <returns>The content</returns>
        public DetectionSlope GetDetectionSlopeContent(PoluxCommands p_pcCommand, Int32 p_nIndex)
        {
            return GetResponse(p_pcCommand, p_nIndex).DetectionSlopeContent;
        }

        /// <summary>
        /// Gets the response with the specified command
        /// </summary>
        /// <param name="p_pcCommand">The command ID</param>
        private Response GetResponse(PoluxCommands p_pcCommand)
        {
            return GetResponse(p_pcCommand, 0);
        }

        /// <summary>
        /// Gets the response with the specified command and index
        /// </summary>
        /// <param name="p_pcCommand">The command ID</param>
        /// <param name="p_nIndex">The response index</param>
        private Response GetResponse(PoluxCommands p_pcCommand, Int32 p_nIndex)
        {
            // The index counts only responses for the requested command, in list order. For
            // example, index 1 is the second GetDetection01 reply even if other replies sit
            // between them.
            Int32 l_nIndex = 0;
            foreach (Response l_respResponse in this)
            {
                if (l_respResponse.Command == p_pcCommand)
                {
                    if (l_nIndex == p_nIndex)
                    {
                        return l_respResponse;
                    }
                    l_nIndex++;
                }
            }
            return null;
        }
    }
}
