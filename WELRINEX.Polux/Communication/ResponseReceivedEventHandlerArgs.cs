/*
 * Passes one received Response to event subscribers. The constructor is internal and there is no
 * setter, so the response is fixed once the args are created.
 */
using System;

namespace WELRINEX.Polux.Communication
{
    public class ResponseReceivedEventHandlerArgs : EventArgs
    {
        private Response m_rResponseReceived;

        public Response ResponseReceived
        {
            get
            {
                return m_rResponseReceived;
            }
        }
        internal ResponseReceivedEventHandlerArgs(Response p_rResponse)
        {
            m_rResponseReceived = p_rResponse;
        }
    }
}
