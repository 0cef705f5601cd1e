/*
 * Represents a file offer from a peer. The app either accepts it with Receive, which passes a
 * destination path to the native transfer and marks the transfer accepted, or turns it down with
 * Cancel. The accepted flag decides which native call Cancel makes: before Receive, Cancel rejects
 * the offer; after Receive, it cancels the running transfer. Native results are logged, not
 * thrown.
 */
using System;
using System.IO;
using Tizen;
using static Interop.Sap;

namespace Quavilor.Sap
{
    /// <summary>
    /// This type represents an incoming file transfer and is handed to the onFileTransfer callback of <see cref="Agent.GetAgent"/>.
    /// </summary>
    public sealed class IncomingFileTransfer : BaseFileTransfer
    {
        private const string LOG_TAG = "Quavilor.Sap";

        /// <summary>
        /// False until Receive runs; it switches Cancel from rejecting the offer to cancelling the
        /// transfer.
        /// </summary>
        private bool acceptedReceive;

        internal IncomingFileTransfer(Peer peer, IntPtr fileTransferHandle, string filePath) :
            base(peer, fileTransferHandle)
        {
            FilePath = filePath;
        }

        /// <summary>
        /// Cancel transfer
        /// </summary>
        public void Cancel()
        {
            Result result;
            // Once the transfer is accepted, a zero handle means it has already finished, so there
            // is nothing left to cancel.
            if (acceptedReceive)
            {
                if (Handle == IntPtr.Zero)
                {
                    Log.Debug(LOG_TAG, "Cannot cancel file transfer, because was finished.");
                    return;
                }
                result = FileTransferCancel(Handle);
            }
            else
            {
                // Before Receive the offer is rejected, without checking the handle.
                result = FileTransferReject(Handle);
            }

            LogResult(result, LOG_TAG);
        }

        /// <summary>
        /// Local filesystem target filepath associated with this file transfer
        /// </summary>
        public string FilePath { get; private set; }

        /// <summary>
        /// Local filesystem last path parameter associated with this file transfer
        /// </summary>
        public string FileName
        {
            get
            {
                // For example, a path ending in "/photo.jpg" gives "photo.jpg". A null, empty or
                // whitespace-only path gives null.
                return !string.IsNullOrWhiteSpace(FilePath) ? Path.GetFileName(FilePath) : null;
            }
        }

        /// <summary>
        /// Accept the transfer. If the transfer is of type SOCKET then a connection is automatically set up if
        /// the filePath is set in accept.
        /// </summary>
        public void Receive(string filePath)
        {
            // With a zero handle, Receive only logs and returns, and the transfer stays
            // unaccepted.
            if (Handle == IntPtr.Zero)
            {
                Log.Debug(LOG_TAG, "Cannot cancel file transfer, because was finished.");
                return;
            }
            LogResult(FileTransferReceive(Handle, filePath), LOG_TAG);
            // The flag is set whatever the native result was; that result is only logged.
            acceptedReceive = true;
        }
    }
}
