/*
 * The rest of Connection: its constructor, the adoption of an established socket, and the native
 * callbacks, which find their Connection through the GCHandle given as userData.
 */
using System;
using System.Runtime.InteropServices;
using static Interop.Sap;

namespace Quavilor.Sap
{
    public partial class Connection
    {
        /// <summary>
        /// The static readonly fields keep one delegate per callback alive for as long as the type,
        /// so the native side never calls into a delegate that has been collected.
        /// </summary>
        private static readonly SocketDataReceivedCallback DataReceivedCallback = OnDataReceived;
        private static readonly SocketReadyToSendCallback ReadyToSendStaticCallback = OnReadyToSend;
        private static readonly ServiceConnectionTerminatedCallback TerminatedCallback = OnTerminated;

        /// <summary>
        /// Only the peer is stored here, and the socket arrives later through Established.
        /// </summary>
        internal Connection(Peer peer)
        {
            Peer = peer;
        }

        /// <summary>
        /// Adopts the socket of a new connection and raises StatusChanged with the result.
        /// </summary>
        internal void Established(IntPtr peerAgent, IntPtr socket, ServiceConnectionResult result)
        {
            // The socket is adopted only on success, yet StatusChanged is raised for a failure as
            // well.
            if (result == ServiceConnectionResult.SAP_CONNECTION_SUCCESS)
                SetHandleAndCallbacks(peerAgent, socket);
            var args = new ConnectionStatusEventArgs(result);
            // Status is set before the event, so handlers that read it see the new value.
            Status = args.Reason;
            StatusChanged?.Invoke(this, args);
        }

        /// <summary>
        /// A channel id the profile lacks yields a new Channel with that id instead of throwing.
        /// </summary>
        private Channel ChannelFor(ushort channelId) =>
            Peer.Agent.Channels.TryGetValue(channelId, out var channel) ? channel : new Channel(channelId);

        private static void OnDataReceived(IntPtr socket, ushort channelId, uint payloadLength, IntPtr buffer, IntPtr userData)
        {
            // userData is a GCHandle to this Connection, and its Target recovers the instance.
            var connection = (Connection) GCHandle.FromIntPtr(userData).Target;
            var data = new byte[payloadLength];
            // The payload is copied into a managed array, so handlers receive a byte[] they own.
            Marshal.Copy(buffer, data, 0, (int) payloadLength);
            connection.DataReceived?.Invoke(connection, new DataReceivedEventArgs(connection.Peer, connection.ChannelFor(channelId), data));
        }

        private static void OnReadyToSend(IntPtr socket, ushort channelId, uint availableSpace, IntPtr userData)
        {
            var connection = (Connection) GCHandle.FromIntPtr(userData).Target;
            connection.ReadyToSend?.Invoke(connection.ChannelFor(channelId), availableSpace);
        }

        private static void OnTerminated(IntPtr peerAgent, IntPtr socket, ServiceConnectionTerminatedReason reason, IntPtr userData)
        {
            var connection = (Connection) GCHandle.FromIntPtr(userData).Target;
            var args = new ConnectionStatusEventArgs(reason);
            connection.Status = args.Reason;
            connection.StatusChanged?.Invoke(connection, args);
        }

        private void PeerAgentTerminateServiceConnection()
        {
            // This does nothing unless Connected, and a failing native result throws with the
            // function's name in its message.
            if (Status == ConnectionStatus.Connected)
                Interop.Sap.PeerAgentTerminateServiceConnection(Peer.Handle).Assert("sap_peer_agent_terminate_service_connection");
        }
    }
}
