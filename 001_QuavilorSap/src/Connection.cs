/*
 * Wraps one native service-connection socket for a peer: it sends bytes on channels and raises
 * events for received data and status changes. SetHandleAndCallbacks adopts a socket, destroying
 * any earlier one. It then registers the socket's data-received and ready-to-send callbacks and
 * the peer agent's termination callback, each with its own GCHandle to this object. Send and
 * SecureSend throw when the native socket reports anything other than SAP_SOCKET_NO_ERROR. Close
 * and Dispose both end the connection through PeerAgentTerminateServiceConnection.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Quavilor.Sap
{
    public partial class Connection : IDisposable
    {
        /// <summary>
        /// Signature for ReadyToSend handlers, which receive a channel and an available-space
        /// count.
        /// </summary>
        public delegate void ReadyToSendCallback(Channel channel, uint availableSpace);

        public readonly Peer Peer;
        /// <summary>
        /// Native socket handle. It is zero until SetHandleAndCallbacks stores one, and Send and
        /// SecureSend pass it.
        /// </summary>
        internal IntPtr Handle;

        public ConnectionStatus Status { get; internal set; }

        public ReadyToSendCallback ReadyToSend { get; set; }

        public Task Open()
        {
            return Peer.Open();
        }

        public void Close()
        {
            PeerAgentTerminateServiceConnection();
        }

        public event EventHandler<DataReceivedEventArgs> DataReceived;

        public event EventHandler<ConnectionStatusEventArgs> StatusChanged;

        public void Send(Channel channel, byte[] data)
        {
            // The array length is passed as the payload size, so the whole array is sent. A
            // non-success result becomes an Exception whose message is the SocketResult name, for
            // example SAP_SOCKET_BUFFER_FULL.
            var result = Interop.Sap.SocketSendData(Handle, channel.ID, (uint)data.Length, data);
            if (result != SocketResult.SAP_SOCKET_NO_ERROR)
                throw new Exception(result.ToString());
        }

        public void SecureSend(Channel channel, byte[] data)
        {
            // Same contract as Send, but through the native secure-data call.
            var result = Interop.Sap.SocketSendSecureData(Handle, channel.ID, (uint)data.Length, data);
            if (result != SocketResult.SAP_SOCKET_NO_ERROR)
                throw new Exception(result.ToString());
        }

        internal void SetHandleAndCallbacks(nint peerAgent, nint socket)
        {
            // A previously held socket is destroyed before the new one replaces it.
            if (Handle != IntPtr.Zero)
                Interop.Sap.SocketDestroy(Handle);
            Handle = socket;
            // The three registrations each allocate a new GCHandle to this object. The first two
            // bind to the socket and the third to the peer agent.
            Interop.Sap.SocketSetDataReceivedCB(Handle, DataReceivedCallback,
                GCHandle.ToIntPtr(GCHandle.Alloc(this))
            ).Assert("sap_socket_set_data_received_cb");

            Interop.Sap.SocketSetReadyToSendCB(Handle, ReadyToSendStaticCallback,
                GCHandle.ToIntPtr(GCHandle.Alloc(this))
            ).Assert("sap_socket_set_ready_to_send_cb");

            Interop.Sap.PeerAgentSetServiceConnectionTerminatedCB(peerAgent,
                TerminatedCallback,
                GCHandle.ToIntPtr(GCHandle.Alloc(this))
            ).Assert("sap_peer_agent_set_service_connection_terminated_cb");
        }


        #region IDisposable
        /// <summary>
        /// Ignores disposing and always terminates the service connection, the same as Close.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            PeerAgentTerminateServiceConnection();
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
