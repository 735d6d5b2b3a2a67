// Replacement for the Rebex.IO transfer options that the app passes to Sftp.UploadAsync.
namespace Rebex.IO
{
    /// <summary>
    /// How a folder upload walks the local tree.
    /// </summary>
    public enum TraversalMode
    {
        /// <summary>
        /// The folder, its files and all its subfolders.
        /// </summary>
        Recursive,
    }

    /// <summary>
    /// What happens to the local files once they are sent.
    /// </summary>
    public enum TransferMethod
    {
        /// <summary>
        /// The local files stay.
        /// </summary>
        Copy,

        /// <summary>
        /// Each local file is deleted once it is sent; the folders stay.
        /// </summary>
        Move,
    }

    /// <summary>
    /// What happens when a file to upload already exists on the server.
    /// </summary>
    public enum ActionOnExistingFiles
    {
        /// <summary>
        /// The upload stops with an exception and the remote file is kept.
        /// </summary>
        ThrowException,
    }
}
