/*
 * Immutable payload for DataReceived that bundles the sending peer, the channel the bytes arrived
 * on, and the bytes copied from the native buffer.
 */
using System;

namespace Quavilor.Sap
{
    /// <summary>
    /// Object containing information on received data.
    /// </summary>
    public class DataReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// Peer who is sending a message
        /// </summary>
        public readonly Peer Peer;

        /// <summary>
        /// A Channel identifies the Service Channel that Data came in on allowing an
        /// App to categorise Data by Channel if it wishes.
        /// </summary>
        public readonly Channel Channel;

        /// <summary>
        /// Data - the actual content received
        /// </summary>
        public readonly byte[] Data;

        /// <summary>
        /// Keeps the array reference as given, so Data is the same array the receive callback
        /// filled. Channel may be null when the id was not found in the agent's map.
        /// </summary>
        internal DataReceivedEventArgs(Peer peer, Channel channel, byte[] data)
        {
            Peer = peer;
            Channel = channel;
            Data = data;
        }
    }
}
