using System;

namespace Quavilor.Sap
{
    /// <summary>
    /// A snapshot: Available is copied when the args are built and does not follow later status
    /// changes of Peer.
    /// </summary>
    public class PeerStatusEventArgs : EventArgs
    {
        /// <summary>
        /// Whether or not the peer was located.
        /// </summary>
        public readonly bool Available;

        /// <summary>
        /// The peer.
        /// </summary>
        public readonly Peer Peer;

        internal PeerStatusEventArgs(Peer peer)
        {
            Available    = peer.Available;
            Peer       = peer;
        }
    }
}
