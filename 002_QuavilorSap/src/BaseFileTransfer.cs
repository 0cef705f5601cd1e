/*
 * Wraps one native file transfer with a peer: it holds the transfer handle, registers done and
 * progress callbacks on it, and turns them into Finished and Progress events. The incoming
 * constructor takes an existing handle and registers the callbacks at once, while the outgoing
 * constructor leaves Handle zero and registers nothing. When the done callback arrives,
 * InvokeFinished destroys the handle, zeroes it and marks the transfer finished before raising
 * Finished, so the finalizer only cancels and destroys transfers whose handle is still set.
 */
using System;
using Tizen;

namespace Quavilor.Sap
{
    // https://developer.tizen.org/development/training/native-application/data/sending-receiving-data/fotas
    // https://developer.tizen.org/development/guides/native-application/data/sending-receiving-data/fotas
    public abstract class BaseFileTransfer
    {
        private const string LOG_TAG = "Quavilor.Sap";


        public event EventHandler<FileTransferFinishedEventArgs> Finished;

        public event EventHandler<FileTransferProgressEventArgs> Progress;

        public bool IsFinished { get; private set; }

        public Peer Peer { get; private set; }

        /// <summary>
        /// Both delegates are kept in fields for the object's lifetime, so the instances handed to
        /// native code stay reachable while the transfer can still call them.
        /// </summary>
        internal readonly Interop.Sap.FileTransferDoneCallback FileTransferDoneCallback;
        internal readonly Interop.Sap.FileTransferProgressCallback FileTransferProgressCallback;
        internal IntPtr Handle;

        // Constructor for outgoing file transfer
        internal BaseFileTransfer(Peer peer)
        {
            Peer = peer;
            FileTransferDoneCallback = OnFileTransferDone;
            FileTransferProgressCallback = OnFileTransferProgress;
        }

        // Constructor for incoming file transfer
        internal BaseFileTransfer(Peer peer, IntPtr fileTransferHandle) : this (peer)
        {
            // Handle must be set before SetCallbacks, because both registrations are made on
            // Handle.
            this.Handle = fileTransferHandle;
            SetCallbacks();
        }


        ~BaseFileTransfer()
        {
            // A finished transfer already has a zero handle, so this branch does not destroy it a
            // second time.
            if (Handle != IntPtr.Zero)
            {
                Interop.Sap.FileTransferCancel(Handle);
                Interop.Sap.FileTransferDestroy(Handle);
                Handle = IntPtr.Zero;
            }
        }

        internal void InvokeFinished(FileTransferResult result)
        {
            Log.Debug(LOG_TAG, $"Handle: {Handle}, result: {result}");
            // The result of the destroy call is not checked; Handle is zeroed and IsFinished set
            // regardless.
            Interop.Sap.FileTransferDestroy(Handle);
            Handle = IntPtr.Zero;
            IsFinished = true;
            Finished?.Invoke(this, new FileTransferFinishedEventArgs { Result = result });
        }

        /// <summary>
        /// Logs max-exceeded, permission-denied and invalid-argument results as failures and
        /// success as success; any other result returns without logging anything.
        /// </summary>
        internal static void LogResult(Result result, string tag, [System.Runtime.CompilerServices.CallerMemberName] string functionName = "")
        {
            // https://source.tizen.org/documentation/native-api-documentation/tizen-sap-framework-api/content-sap-framework-api-file-transfer
            // "A failure indicates that the maximum permitted number of file transfer sessions has been reached (the framework supports a maximum of four)."
            if ((result == Result.SAP_RESULT_MAX_EXCEEDED) || (result == Result.SAP_RESULT_PERMISSION_DENIED) || (result == Result.SAP_RESULT_INVALID_ARGUMENTS))
            {
                Log.Debug(tag, $"File transfer {functionName} failed, Result={result}");
            }
            else if (result == Result.SAP_RESULT_SUCCESS)
            {
                Log.Debug(tag, $"File transfer {functionName} success, Result={result}");
            }
            else
            {
                return;
            }
        }

        internal void SetCallbacks()
        {
            // Both registrations run before either result is logged, so a failed done registration
            // does not stop the progress registration.
            var result = Interop.Sap.FileTransferSetDoneCB(Handle, FileTransferDoneCallback, IntPtr.Zero);
            var progressResult= Interop.Sap.FileTransferSetProgressCB(Handle, FileTransferProgressCallback, IntPtr.Zero);
            LogResult(result, LOG_TAG, nameof(SetCallbacks));
            LogResult(progressResult, LOG_TAG, nameof(SetCallbacks));
        }

        private void OnFileTransferDone(IntPtr fileTransaction, FileTransfer result, string filePath, IntPtr userData)
        {
            // Any native value not listed in the switch, including the success value, leaves this
            // default of Success.
            FileTransferResult fileTransferResult = FileTransferResult.Success;
            switch (result)
            {
                case FileTransfer.SAP_FT_TRANSFER_FAIL_CHANNEL_IO:
                    fileTransferResult = FileTransferResult.FailChannelIO;
                    break;
                case FileTransfer.SAP_FT_TRANSFER_FAIL_FILE_IO:
                    fileTransferResult = FileTransferResult.FailFileIO;
                    break;
                case FileTransfer.SAP_FT_TRANSFER_FAIL_CMD_DROPPED:
                    fileTransferResult = FileTransferResult.Dropped;
                    break;
                case FileTransfer.SAP_FT_TRANSFER_FAIL_PEER_UNRESPONSIVE:
                    fileTransferResult = FileTransferResult.PeerUnresponsive;
                    break;
                case FileTransfer.SAP_FT_TRANSFER_FAIL_PEER_CONN_LOST:
                    fileTransferResult = FileTransferResult.ConnectionLost;
                    break;
                case FileTransfer.SAP_FT_TRANSFER_FAIL_PEER_CANCELLED:
                    fileTransferResult = FileTransferResult.Cancelled;
                    break;
                case FileTransfer.SAP_FT_TRANSFER_FAIL_SPACE_NOT_AVAILABLE:
                    fileTransferResult = FileTransferResult.InsufficientStorage;
                    break;
            }
            // Every done callback, whatever its result, ends here, so Finished is raised exactly
            // once per native completion.
            InvokeFinished(result: fileTransferResult);
        }

        private void OnFileTransferProgress(IntPtr fileTransaction, ushort percentageProgress, IntPtr userData)
        {
            // The native percentage is passed through unchanged.
            Progress?.Invoke(this, new FileTransferProgressEventArgs() { Progress = percentageProgress });
        }
    }
}
