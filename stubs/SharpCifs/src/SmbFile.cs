// Replacement for SharpCifs.Smb.SmbFile: a file or folder named by an smb://server/share/path url, handing on to SMBLibrary.
using System;
using System.IO;
using System.Threading.Tasks;

using SharpCifs.Util.Sharpen;

using SMBLibrary;
using SMBLibrary.Client;

namespace SharpCifs.Smb
{
    /// <summary>
    /// Building an SmbFile does no network access; each call opens its own connection to the
    /// server, logs in, works on the share and closes. A url that ends with "/" names a folder.
    /// </summary>
    public class SmbFile
    {
        private const string URL_SCHEME = "smb://";

        private readonly string m_strUrl;
        private readonly NtlmPasswordAuthentication m_npaAuth;

        public SmbFile(string url, NtlmPasswordAuthentication auth)
        {
            if (!url.StartsWith(URL_SCHEME, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException($"Not an {URL_SCHEME} url: {url}", nameof(url));
            }

            m_strUrl = url;
            m_npaAuth = auth;
        }

        /// <summary>
        /// The name is taken relative to the parent's url, as a link in a page would be: inside
        /// the parent when its url ends with "/", beside it otherwise.
        /// </summary>
        public SmbFile(SmbFile context, string name)
            : this(context.m_strUrl.Substring(0, context.m_strUrl.LastIndexOf('/') + 1) + name, context.m_npaAuth)
        {
        }

        /// <summary>
        /// Connection and login failures throw; only a missing file or folder gives false.
        /// </summary>
        public bool Exists()
        {
            using (SmbShare l_ssShare = OpenShare())
            {
                // The share itself exists once it is reached.
                if (l_ssShare.Path.Length == 0)
                {
                    return true;
                }

                NTStatus l_nsStatus = l_ssShare.Store.CreateFile(out object l_objHandle, out FileStatus l_fsFileStatus, l_ssShare.Path,
                    AccessMask.SYNCHRONIZE | (AccessMask)FileAccessMask.FILE_READ_ATTRIBUTES, SMBLibrary.FileAttributes.Normal,
                    ShareAccess.Read | ShareAccess.Write | ShareAccess.Delete, CreateDisposition.FILE_OPEN, 0, null);

                if (l_nsStatus == NTStatus.STATUS_OBJECT_NAME_NOT_FOUND || l_nsStatus == NTStatus.STATUS_OBJECT_PATH_NOT_FOUND)
                {
                    return false;
                }
                CheckStatus(l_nsStatus, "find");
                l_ssShare.Store.CloseFile(l_objHandle);

                return true;
            }
        }

        public Task MkDirAsync()
        {
            return Task.Run(() =>
            {
                using (SmbShare l_ssShare = OpenShare())
                {
                    NTStatus l_nsStatus = l_ssShare.Store.CreateFile(out object l_objHandle, out FileStatus l_fsFileStatus, l_ssShare.Path,
                        AccessMask.GENERIC_READ | AccessMask.GENERIC_WRITE | AccessMask.SYNCHRONIZE, SMBLibrary.FileAttributes.Directory,
                        ShareAccess.Read | ShareAccess.Write, CreateDisposition.FILE_CREATE, CreateOptions.FILE_DIRECTORY_FILE, null);

                    CheckStatus(l_nsStatus, "create the folder");
                    l_ssShare.Store.CloseFile(l_objHandle);
                }
            });
        }

        /// <summary>
        /// Opens the file for writing, creating it if needed; without append its content is
        /// replaced. The connection stays open until the stream is disposed.
        /// </summary>
        public Task<OutputStream> GetOutputStreamAsync(bool append)
        {
            return Task.Run<OutputStream>(() =>
            {
                SmbShare l_ssShare = OpenShare();
                try
                {
                    NTStatus l_nsStatus = l_ssShare.Store.CreateFile(out object l_objHandle, out FileStatus l_fsFileStatus, l_ssShare.Path,
                        AccessMask.GENERIC_READ | AccessMask.GENERIC_WRITE | AccessMask.SYNCHRONIZE, SMBLibrary.FileAttributes.Normal,
                        ShareAccess.None, append ? CreateDisposition.FILE_OPEN_IF : CreateDisposition.FILE_OVERWRITE_IF,
                        CreateOptions.FILE_NON_DIRECTORY_FILE | CreateOptions.FILE_SYNCHRONOUS_IO_ALERT, null);
                    CheckStatus(l_nsStatus, "write");

                    long l_nOffset = 0;
                    if (append)
                    {
                        l_nsStatus = l_ssShare.Store.GetFileInformation(out FileInformation l_fiInformation, l_objHandle, FileInformationClass.FileStandardInformation);
                        CheckStatus(l_nsStatus, "read the size of");
                        l_nOffset = ((FileStandardInformation)l_fiInformation).EndOfFile;
                    }

                    return new SmbFileOutputStream(l_ssShare, l_objHandle, l_nOffset);
                }
                catch
                {
                    l_ssShare.Dispose();
                    throw;
                }
            });
        }

        public override string ToString()
        {
            return m_strUrl;
        }

        private void CheckStatus(NTStatus p_nsStatus, string p_strAction)
        {
            if (p_nsStatus != NTStatus.STATUS_SUCCESS)
            {
                throw new IOException($"Cannot {p_strAction} {m_strUrl}: {p_nsStatus}");
            }
        }

        /// <summary>
        /// Splits smb://server/share/path into its parts, connects, logs in and opens the share.
        /// </summary>
        private SmbShare OpenShare()
        {
            string[] l_arstrParts = m_strUrl.Substring(URL_SCHEME.Length).Split(new char[] { '/' }, 3);
            if (l_arstrParts.Length < 2 || l_arstrParts[0].Length == 0 || l_arstrParts[1].Length == 0)
            {
                throw new IOException($"No server and share in {m_strUrl}");
            }
            string l_strPath = l_arstrParts.Length == 3 ? l_arstrParts[2].TrimEnd('/').Replace('/', '\\') : string.Empty;

            SMB2Client l_scClient = new SMB2Client();
            if (!l_scClient.Connect(l_arstrParts[0], SMBTransportType.DirectTCPTransport))
            {
                throw new IOException($"Cannot connect to {l_arstrParts[0]}");
            }

            try
            {
                NTStatus l_nsStatus = l_scClient.Login(m_npaAuth.Domain, m_npaAuth.Username, m_npaAuth.Password);
                if (l_nsStatus != NTStatus.STATUS_SUCCESS)
                {
                    throw new UnauthorizedAccessException($"Login to {l_arstrParts[0]} as {m_npaAuth.Username} failed: {l_nsStatus}");
                }

                ISMBFileStore l_fsStore = l_scClient.TreeConnect(l_arstrParts[1], out l_nsStatus);
                CheckStatus(l_nsStatus, "open the share of");

                return new SmbShare(l_scClient, l_fsStore, l_strPath);
            }
            catch
            {
                l_scClient.Disconnect();
                throw;
            }
        }

        /// <summary>
        /// An open share and the path inside it, closed with the connection on Dispose.
        /// </summary>
        private class SmbShare : IDisposable
        {
            private readonly SMB2Client m_scClient;

            public SmbShare(SMB2Client p_scClient, ISMBFileStore p_fsStore, string p_strPath)
            {
                m_scClient = p_scClient;
                Store = p_fsStore;
                Path = p_strPath;
            }

            public ISMBFileStore Store { get; private set; }
            public string Path { get; private set; }

            public void Dispose()
            {
                Store.Disconnect();
                m_scClient.Logoff();
                m_scClient.Disconnect();
            }
        }

        /// <summary>
        /// Writes at the end of what it has written so far, in pieces the server accepts.
        /// </summary>
        private class SmbFileOutputStream : OutputStream
        {
            private readonly SmbShare m_ssShare;
            private readonly object m_objHandle;
            private long m_nOffset;
            private bool m_bClosed;

            public SmbFileOutputStream(SmbShare p_ssShare, object p_objHandle, long p_nOffset)
            {
                m_ssShare = p_ssShare;
                m_objHandle = p_objHandle;
                m_nOffset = p_nOffset;
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                while (count > 0)
                {
                    byte[] l_arbyPiece = new byte[Math.Min(count, (int)m_ssShare.Store.MaxWriteSize)];
                    Array.Copy(buffer, offset, l_arbyPiece, 0, l_arbyPiece.Length);

                    NTStatus l_nsStatus = m_ssShare.Store.WriteFile(out int l_nWritten, m_objHandle, m_nOffset, l_arbyPiece);
                    if (l_nsStatus != NTStatus.STATUS_SUCCESS)
                    {
                        throw new IOException($"Write failed: {l_nsStatus}");
                    }

                    m_nOffset += l_nWritten;
                    offset += l_nWritten;
                    count -= l_nWritten;
                }
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing && !m_bClosed)
                {
                    m_bClosed = true;
                    m_ssShare.Store.CloseFile(m_objHandle);
                    m_ssShare.Dispose();
                }
                base.Dispose(disposing);
            }
        }
    }
}
