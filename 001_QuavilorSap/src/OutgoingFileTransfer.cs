/*
 * Sends the file at FilePath to the peer and allows cancelling it. Send creates the native
 * transaction whose handle the base class uses for callbacks and cleanup.
 */
using System;

namespace Quavilor.Sap
{
    public sealed class OutgoingFileTransfer : BaseFileTransfer
    {
        /// <summary>
        /// The absolute path of the file to send / file to be sent
        /// </summary>
        public OutgoingFileTransfer(Peer peer, string filePath) : base(peer)
        {
            FilePath = filePath;
        }

        public string FilePath { get; }

        public void Cancel()
        {
            // Uses Handle, which stays zero until Send has stored a transaction.
            Interop.Sap.FileTransferCancel(Handle).Assert("sap_file_transfer_cancel");
        }

        /// <summary>
        /// Send the file to peer agent
        /// </summary>
        public void Send()
        {
            // A missing file throws a plain Exception before any native call.
            if (!System.IO.File.Exists(FilePath))
                throw new Exception("File not exist");

            Interop.Sap.FileTransferSend(Peer.Handle, FilePath, out var fileTransaction).Assert("sap_file_transfer_send");
            // Handle must be stored before SetCallbacks, because SetCallbacks registers the
            // progress and done callbacks on it.
            Handle = fileTransaction;
            SetCallbacks();
        }
    }
}
