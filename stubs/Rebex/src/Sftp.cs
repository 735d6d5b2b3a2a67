// Replacement for Rebex.Net.Sftp (paid licence): the SFTP calls the app makes, handing on to SSH.NET.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

using Rebex.IO;

using Renci.SshNet;

namespace Rebex.Net
{
    /// <summary>
    /// SSH.NET reaches the server and logs in as one step, so ConnectAsync only checks that the
    /// server answers and keeps its address, and LoginAsync opens the SFTP session. Remote paths
    /// are relative to the current remote directory.
    /// </summary>
    public class Sftp
    {
        private const int DEFAULT_PORT = 22;

        private string m_strServerName;
        private int m_nServerPort;
        private SftpClient m_scClient;

        /// <summary>
        /// Raised while files are sent or received, on the synchronization context of the call
        /// that started the transfer when it has one.
        /// </summary>
        public event EventHandler<SftpTransferProgressChangedEventArgs> TransferProgressChanged;

        public Task ConnectAsync(string serverName)
        {
            return ConnectAsync(serverName, DEFAULT_PORT);
        }

        public async Task ConnectAsync(string serverName, int serverPort)
        {
            using (TcpClient l_tcServer = new TcpClient())
            {
                await l_tcServer.ConnectAsync(serverName, serverPort);
            }

            m_strServerName = serverName;
            m_nServerPort = serverPort;
        }

        public async Task LoginAsync(string userName, string password)
        {
            if (m_strServerName == null)
            {
                throw new InvalidOperationException("Not connected to a server.");
            }

            CloseSession();

            SftpClient l_scClient = new SftpClient(m_strServerName, m_nServerPort, userName, password);
            try
            {
                await l_scClient.ConnectAsync(CancellationToken.None);
            }
            catch
            {
                l_scClient.Dispose();
                throw;
            }

            m_scClient = l_scClient;
        }

        /// <summary>
        /// Closes the session if one is open; without one there is nothing to do.
        /// </summary>
        public Task DisconnectAsync()
        {
            CloseSession();
            m_strServerName = null;

            return Task.CompletedTask;
        }

        public Task<bool> DirectoryExistsAsync(string remotePath)
        {
            return Task.Run(() => Client.Exists(remotePath) && Client.GetAttributes(remotePath).IsDirectory);
        }

        public Task CreateDirectoryAsync(string remotePath)
        {
            return Task.Run(() => Client.CreateDirectory(remotePath));
        }

        public Task ChangeDirectoryAsync(string remotePath)
        {
            return Task.Run(() => Client.ChangeDirectory(remotePath));
        }

        /// <summary>
        /// Sends one file, replacing the remote file if it exists.
        /// </summary>
        public Task PutFileAsync(string localPath, string remotePath)
        {
            SynchronizationContext l_scCaller = SynchronizationContext.Current;

            return Task.Run(() =>
            {
                TransferProgress l_tpProgress = new TransferProgress(this, l_scCaller, new long[] { new FileInfo(localPath).Length });

                using (FileStream l_fsLocal = File.OpenRead(localPath))
                {
                    Client.UploadFile(l_fsLocal, remotePath, true, l_nBytes => l_tpProgress.Report(0, (long)l_nBytes));
                    l_tpProgress.Report(0, l_fsLocal.Length);
                }
            });
        }

        /// <summary>
        /// Receives one file. A missing remote file throws before the local file is touched.
        /// </summary>
        public Task GetFileAsync(string remotePath, string localPath)
        {
            SynchronizationContext l_scCaller = SynchronizationContext.Current;

            return Task.Run(() =>
            {
                long l_nRemoteBytes = Client.GetAttributes(remotePath).Size;
                TransferProgress l_tpProgress = new TransferProgress(this, l_scCaller, new long[] { l_nRemoteBytes });

                using (FileStream l_fsLocal = File.Create(localPath))
                {
                    Client.DownloadFile(remotePath, l_fsLocal, l_nBytes => l_tpProgress.Report(0, (long)l_nBytes));
                    l_tpProgress.Report(0, l_nRemoteBytes);
                }
            });
        }

        /// <summary>
        /// Sends a file, or a folder with its files and subfolders, into the remote folder
        /// remotePath: a folder arrives as remotePath/folder name. A file that already exists on
        /// the server stops the upload with an exception. With Move each local file is deleted
        /// once it is sent.
        /// </summary>
        public Task UploadAsync(string localPath, string remotePath, TraversalMode traversalMode, TransferMethod transferMethod, ActionOnExistingFiles actionOnExistingFiles)
        {
            SynchronizationContext l_scCaller = SynchronizationContext.Current;

            return Task.Run(() =>
            {
                List<string> l_lstrRemoteFolders = new List<string>();
                List<KeyValuePair<FileInfo, string>> l_lkvFiles = new List<KeyValuePair<FileInfo, string>>();

                if (File.Exists(localPath))
                {
                    FileInfo l_fiFile = new FileInfo(localPath);
                    l_lkvFiles.Add(new KeyValuePair<FileInfo, string>(l_fiFile, CombineRemote(remotePath, l_fiFile.Name)));
                }
                else
                {
                    DirectoryInfo l_diFolder = new DirectoryInfo(localPath);
                    if (!l_diFolder.Exists)
                    {
                        throw new DirectoryNotFoundException($"Local path '{localPath}' not found.");
                    }

                    ListFolder(l_diFolder, CombineRemote(remotePath, l_diFolder.Name), l_lstrRemoteFolders, l_lkvFiles);
                }

                long[] l_arnFileBytes = new long[l_lkvFiles.Count];
                for (int l_nFile = 0; l_nFile < l_lkvFiles.Count; ++l_nFile)
                {
                    l_arnFileBytes[l_nFile] = l_lkvFiles[l_nFile].Key.Length;
                }
                TransferProgress l_tpProgress = new TransferProgress(this, l_scCaller, l_arnFileBytes);

                foreach (string l_strRemoteFolder in l_lstrRemoteFolders)
                {
                    if (!Client.Exists(l_strRemoteFolder))
                    {
                        Client.CreateDirectory(l_strRemoteFolder);
                    }
                }

                for (int l_nFile = 0; l_nFile < l_lkvFiles.Count; ++l_nFile)
                {
                    // A copy per file, since SSH.NET may report after the loop has moved on.
                    int l_nCurrentFile = l_nFile;
                    KeyValuePair<FileInfo, string> l_kvFile = l_lkvFiles[l_nFile];
                    if (actionOnExistingFiles == ActionOnExistingFiles.ThrowException && Client.Exists(l_kvFile.Value))
                    {
                        throw new IOException($"Remote file '{l_kvFile.Value}' already exists.");
                    }

                    using (FileStream l_fsLocal = l_kvFile.Key.OpenRead())
                    {
                        Client.UploadFile(l_fsLocal, l_kvFile.Value, false, l_nBytes => l_tpProgress.Report(l_nCurrentFile, (long)l_nBytes));
                        l_tpProgress.Report(l_nCurrentFile, l_kvFile.Key.Length);
                    }

                    if (transferMethod == TransferMethod.Move)
                    {
                        l_kvFile.Key.Delete();
                    }
                }
            });
        }

        private SftpClient Client
        {
            get
            {
                if (m_scClient == null)
                {
                    throw new InvalidOperationException("Not logged in.");
                }

                return m_scClient;
            }
        }

        private void CloseSession()
        {
            if (m_scClient != null)
            {
                m_scClient.Dispose();
                m_scClient = null;
            }
        }

        /// <summary>
        /// Lists a folder before its files and its subfolders, so each remote folder is created
        /// before what goes in it.
        /// </summary>
        private static void ListFolder(DirectoryInfo p_diFolder, string p_strRemoteFolder, List<string> p_lstrRemoteFolders, List<KeyValuePair<FileInfo, string>> p_lkvFiles)
        {
            p_lstrRemoteFolders.Add(p_strRemoteFolder);

            foreach (FileInfo l_fiFile in p_diFolder.GetFiles())
            {
                p_lkvFiles.Add(new KeyValuePair<FileInfo, string>(l_fiFile, CombineRemote(p_strRemoteFolder, l_fiFile.Name)));
            }

            foreach (DirectoryInfo l_diSubfolder in p_diFolder.GetDirectories())
            {
                ListFolder(l_diSubfolder, CombineRemote(p_strRemoteFolder, l_diSubfolder.Name), p_lstrRemoteFolders, p_lkvFiles);
            }
        }

        private static string CombineRemote(string p_strFolder, string p_strName)
        {
            return p_strFolder.EndsWith("/") ? p_strFolder + p_strName : p_strFolder + "/" + p_strName;
        }

        private void RaiseTransferProgressChanged(SynchronizationContext p_scCaller, double p_dPercentage)
        {
            SftpTransferProgressChangedEventArgs l_eaArgs = new SftpTransferProgressChangedEventArgs(p_dPercentage);

            if (p_scCaller != null)
            {
                p_scCaller.Post(l_objState => TransferProgressChanged?.Invoke(this, l_eaArgs), null);
            }
            else
            {
                TransferProgressChanged?.Invoke(this, l_eaArgs);
            }
        }

        /// <summary>
        /// The bytes sent or received of each file against all the bytes. SSH.NET reports a
        /// file's bytes so far from its own threads, possibly after the next file has started or
        /// the transfer has ended, so each file is reported whole once its transfer returns and
        /// the events are raised in order under the lock.
        /// </summary>
        private class TransferProgress
        {
            private readonly Sftp m_sftpOwner;
            private readonly SynchronizationContext m_scCaller;
            private readonly long[] m_arnDoneBytes;
            private readonly long m_nTotalBytes;

            public TransferProgress(Sftp p_sftpOwner, SynchronizationContext p_scCaller, long[] p_arnFileBytes)
            {
                m_sftpOwner = p_sftpOwner;
                m_scCaller = p_scCaller;
                m_arnDoneBytes = new long[p_arnFileBytes.Length];
                foreach (long l_nFileBytes in p_arnFileBytes)
                {
                    m_nTotalBytes += l_nFileBytes;
                }
            }

            public void Report(int p_nFile, long p_nFileBytes)
            {
                lock (m_arnDoneBytes)
                {
                    m_arnDoneBytes[p_nFile] = Math.Max(m_arnDoneBytes[p_nFile], p_nFileBytes);

                    long l_nDoneBytes = 0;
                    foreach (long l_nFileBytes in m_arnDoneBytes)
                    {
                        l_nDoneBytes += l_nFileBytes;
                    }
                    m_sftpOwner.RaiseTransferProgressChanged(m_scCaller, m_nTotalBytes == 0 ? 100 : 100.0 * l_nDoneBytes / m_nTotalBytes);
                }
            }
        }
    }
}
