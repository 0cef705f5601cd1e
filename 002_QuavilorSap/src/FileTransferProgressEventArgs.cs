/*
 * Carries a transfer's percentage progress, set only within this assembly.
 */
using System;

namespace Quavilor.Sap
{
    public class FileTransferProgressEventArgs : EventArgs
    {
        public ushort Progress { get; internal set; }
        public FileTransferProgressEventArgs()
        {
        }
    }
}
