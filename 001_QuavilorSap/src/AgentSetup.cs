/*
 * The rest of Agent: the constructor that takes the profile from the configuration XML, the peer
 * list of its cache, the delegates it keeps reachable for the native side, and the callback types
 * that GetAgent takes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quavilor.Sap
{
    /// <summary>
    /// Decides on a connection a peer requests: true accepts and false rejects.
    /// </summary>
    public delegate bool IncomingConnectionCallback(IncomingConnection connection);

    public delegate void IncomingFileTransferCallback(IncomingFileTransfer transfer);

    public delegate void IncomingMessageCallback(IntPtr agent, Peer peer, byte[] data);

    public class IncomingConnection
    {
        public readonly Peer Peer;

        internal IncomingConnection(Peer peer)
        {
            Peer = peer;
        }
    }

    public partial class Agent
    {
        /// <summary>
        /// Delegates registered with the native agent, kept for as long as the agent lives.
        /// </summary>
        private readonly List<Delegate> callbacks = new List<Delegate>();

        private Agent(IntPtr handle, ProfileInfo profile, IncomingConnectionCallback onConnect)
        {
            Handle = handle;
            ProfileId = profile.ID;
            Name = profile.Name;
            ProfileVersion = profile.Version;
            IsProvider = onConnect != null;
            AcceptIncomingConnection = onConnect;
            Channels = profile.ServiceChannels.ToDictionary(c => ushort.Parse(c.ID), c => new Channel(c));
            Features = profile.SupportedFeatures.ToList();
            Peers = new PeerCache();
        }

        internal T Keep<T>(T callback) where T : Delegate
        {
            callbacks.Add(callback);
            return callback;
        }

        internal partial class PeerCache
        {
            internal readonly List<Peer> Peers = new List<Peer>();

            internal Peer GetPeerForId(uint id) => Peers.FirstOrDefault(p => p.ID == id);

            /// <summary>
            /// Gives the cached peer of that ID, or a new one, the native handle.
            /// </summary>
            internal Peer Attach(Agent agent, uint id, IntPtr handle)
            {
                var peer = GetPeerForId(id);
                if (peer == null)
                    Peers.Add(peer = new Peer(agent, id));
                peer.SetHandleAndCallbacks(handle);
                return peer;
            }
        }
    }
}
