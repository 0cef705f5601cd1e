/*
 * An incoming file transfer from a peer, which the app either receives into an existing directory
 * or rejects. Both actions use the native transaction handle inherited from BaseFileTransfer.
 */
using System;

namespace Quavilor.Sap
{
    public sealed class IncomingFileTransfer : BaseFileTransfer
    {
        internal IncomingFileTransfer(Peer peer, nint handle, string filePath) : base(peer)
        {
            Handle = handle;
            FilePath = filePath;
            FileName = System.IO.Path.GetFileName(filePath);
            SetCallbacks();
        }

        /// <summary>
        /// Rejects the offered transfer through FileTransferReject.
        /// </summary>
        public void Cancel()
        {
            Interop.Sap.FileTransferReject(Handle);
        }

        public string FilePath { get; }

        public string FileName { get; }

        /// <summary>
        /// Receive the file from peer agent
        /// </summary>
        /// <param name="filePath">The directory where the downloaded file is saved</param>
        public void Receive(string filePath)
        {
            // Only the directory's existence is checked here. A missing directory throws before
            // any native call, and the path is passed to the native receive unchanged.
            if (!System.IO.Directory.Exists(filePath))
                throw new Exception("Directory not exist");
            Interop.Sap.FileTransferReceive(Handle, filePath).Assert("sap_file_transfer_receive");
        }
    }
}
