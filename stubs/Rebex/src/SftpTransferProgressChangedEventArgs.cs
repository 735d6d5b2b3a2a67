// Replacement for Rebex.Net.SftpTransferProgressChangedEventArgs: the progress of the running transfer.
using System;

namespace Rebex.Net
{
    public class SftpTransferProgressChangedEventArgs : EventArgs
    {
        public SftpTransferProgressChangedEventArgs(double p_dProgressPercentage)
        {
            ProgressPercentage = p_dProgressPercentage;
        }

        /// <summary>
        /// Bytes sent or received so far against all the bytes of the transfer, from 0 to 100.
        /// </summary>
        public double ProgressPercentage { get; private set; }
    }
}
