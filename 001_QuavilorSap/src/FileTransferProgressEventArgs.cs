/*
 * Carries a transfer's progress value, set only within the library, to Progress handlers.
 */
using System;

namespace Quavilor.Sap
{
    public class FileTransferProgressEventArgs : EventArgs
    {
        public ushort Progress { get; internal set; }
    }
}
