/*
 * Sends a local file to a peer. The constructor records the path. Send checks that the file
 * exists, starts the native transfer, stores the handle it returns and then registers callbacks on
 * that handle. Cancel stops a transfer that has a handle. Native failures are logged, not thrown.
 */
using System;
using System.IO;

using Tizen;
using static Interop.Sap;

namespace Quavilor.Sap
{
    /// <summary>
    /// This type represents a accepted incoming or an outgoing file transfer.
    /// </summary>
    public sealed class OutgoingFileTransfer : BaseFileTransfer
    {
        private const string LOG_TAG = "Quavilor.Sap";

        /// <summary>
        /// Create outgoing file transfer
        /// </summary>
        public OutgoingFileTransfer(Peer peer, string filePath) :
            base(peer)
        {
            FilePath = filePath;
        }

        /// <summary>
        /// Local filesystem target filepath associated with this file transfer
        /// </summary>
        public string FilePath { get; private set; }


        /// <summary>
        /// Cancel transfer  
        /// </summary>
        public void Cancel()
        {
            // Handle stays zero until Send obtains one, so calling Cancel before Send only logs.
            if (Handle == IntPtr.Zero)
            {
                Log.Debug(LOG_TAG, "Cannot cancel file transfer, because was finished.");
                return;
            }

            Result result = FileTransferCancel(Handle);
            LogResult(result, LOG_TAG);
        }

        /// <summary>
        /// Starts the send of the already added file. 
        /// </summary>
        public void Send()
        {
            // A missing file is reported through InvokeFinished with FailFileIO. No native call is
            // made and nothing is thrown.
            if (!File.Exists(FilePath))
            {
                InvokeFinished(FileTransferResult.FailFileIO);
                return;
            }

            // FileTransferSend writes the new handle into the base Handle field. SetCallbacks
            // comes after it because the callbacks are registered on that handle.
            Result result = FileTransferSend(Peer.Handle, FilePath, out Handle);
            SetCallbacks();
            LogResult(result, LOG_TAG);
        }
    }
}
