/*
 * Carries the mapped result of a finished transfer, set only within this assembly.
 */
using System;

namespace Quavilor.Sap
{
    public class FileTransferFinishedEventArgs : EventArgs
    {
        public FileTransferResult Result { get; internal set; }
        public FileTransferFinishedEventArgs()
        {
        }
    }
}
