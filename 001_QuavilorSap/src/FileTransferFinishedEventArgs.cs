/*
 * Carries the outcome of a finished file transfer to Finished handlers.
 */
using System;

namespace Quavilor.Sap
{
    public class FileTransferFinishedEventArgs : EventArgs
    {
        public FileTransferResult Result { get; internal set; }
    }
}
