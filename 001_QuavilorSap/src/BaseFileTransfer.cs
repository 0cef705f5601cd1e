/*
 * Shared base for file transfers in either direction. It holds the native file-transaction handle
 * and the peer, exposes Finished and Progress events, and registers native progress and done
 * callbacks. A subclass first stores a transaction handle in Handle and then calls SetCallbacks,
 * which gives the native side a GCHandle to this object as userData for each callback.
 * InvokeFinished destroys the native transaction before raising Finished.
 */
using System;
using System.Runtime.InteropServices;

namespace Quavilor.Sap
{
    public abstract class BaseFileTransfer
    {
        /// <summary>
        /// callback FileTransferFinished of the Delegate
        /// </summary>
        internal readonly Interop.Sap.FileTransferDoneCallback FileTransferDoneCallback;

        /// <summary>
        /// callback FileTransferProgress of the Delegate
        /// </summary>
        internal readonly Interop.Sap.FileTransferProgressCallback FileTransferProgressCallback;

        /// <summary>
        /// Native file-transaction handle. It is zero until a subclass stores one, as
        /// OutgoingFileTransfer.Send does, and every native call in this class passes it.
        /// </summary>
        internal nint Handle;

        internal BaseFileTransfer(Peer peer)
        {
            Peer = peer;
            FileTransferDoneCallback = OnDone;
            FileTransferProgressCallback = (transaction, progress, userData) =>
                Progress?.Invoke(this, new FileTransferProgressEventArgs {Progress = progress});
        }

        /// <summary>
        /// Native codes follow FileTransferResult one to one.
        /// </summary>
        private void OnDone(nint fileTransaction, FileTransfer result, string filePath, nint userData)
        {
            IsFinished = true;
            InvokeFinished((FileTransferResult) result);
        }


        /// <summary>
        /// This event is triggered when the File Transfer is finished.
        /// </summary>
        public event EventHandler<FileTransferFinishedEventArgs> Finished;

        /// <summary>
        /// This event occurs when the File Transfer has progressed.
        /// </summary>
        public event EventHandler<FileTransferProgressEventArgs> Progress;

        /// <summary>
        /// Whether the file transfer is finished
        /// </summary>
        public bool IsFinished { get; private set; }

        /// <summary>
        /// The peer which download the file
        /// </summary>
        public Peer Peer { get; }

        /// <summary>
        /// The native transaction is destroyed before Finished is raised, so Handle no longer
        /// refers to a live transaction when handlers run.
        /// </summary>
        internal void InvokeFinished(FileTransferResult result)
        {
            Interop.Sap.FileTransferDestroy(Handle).Assert("sap_file_transfer_destroy");
            Finished?.Invoke(this, new FileTransferFinishedEventArgs {Result = result});
        }


        /// <summary>
        /// Print log
        /// </summary>
        /// <param name="result"></param>
        /// <param name="logTag"></param>
        /// <param name="functionName"></param>
        internal static void LogResult(Result result, string logTag, string functionName)
        {
            // Only non-success results are logged, and nothing is thrown.
            if (result != Result.SAP_RESULT_SUCCESS)
                Log.Error(logTag, $"{functionName} function return error = {result}.");
        }


        /// <summary>
        /// Set the delegate functions
        /// </summary>
        internal void SetCallbacks()
        {
            // Each registration allocates its own GCHandle to this object, keeping it reachable
            // while the native side may call back. Both calls read Handle, so it must already be
            // set.
            Interop.Sap.FileTransferSetProgressCB(Handle,
                FileTransferProgressCallback,
                GCHandle.ToIntPtr(GCHandle.Alloc(this))
            ).Assert("sap_file_transfer_set_progress_cb");
            Interop.Sap.FileTransferSetDoneCB(Handle, FileTransferDoneCallback,
                GCHandle.ToIntPtr(GCHandle.Alloc(this))
            ).Assert("sap_file_transfer_set_done_cb");
        }
    }
}
