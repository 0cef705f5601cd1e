/*
 * Wraps one native service connection to a peer. Open asks the peer's agent for a connection and
 * returns a task, and the native established-callback completes that task. The same callback
 * stores the socket as Handle, registers the data, ready-to-send and termination callbacks, and
 * sets Status to Connected. Send and SecureSend push byte arrays over a channel of that socket,
 * and incoming bytes and free-space notices come back as the DataReceived event and the
 * ReadyToSend delegate. Handle is the shared state: zero means not connected, and termination,
 * Close or Dispose destroy the socket, reset Handle to zero and raise StatusChanged with
 * ConnectionClosed.
 */
using System;
using System.Threading.Tasks;
using Tizen;
using static Interop.Sap;

namespace Quavilor.Sap
{
    /// <summary>
    /// Data transfer is done over a Connection. The connection is tied to a Channel.
    /// </summary>
    public class Connection : IDisposable
    {
        private const string LOG_TAG = "Quavilor.Sap";

        /// <summary>
        /// The Peer to whom the connection is made
        /// </summary>
        public readonly Peer Peer;

        /// <summary>
        /// Backing field for Status; library code assigns through the Status setter so that
        /// listeners are notified.
        /// </summary>
        private ConnectionStatus status;

        /// <summary>
        /// Gets the status of the connection.
        /// </summary>
        public ConnectionStatus Status
        {
            get
            {
                return status;
            }
            internal set
            {
                // The field is updated before the event fires, so a handler that reads Status sees
                // the new value. The event fires on every assignment, even when the value does not
                // change.
                status = value;
                StatusChanged?.Invoke(this, new ConnectionStatusEventArgs(value));
            }
        }

        /// <summary>
        /// Internal handle for communication with native code only
        /// </summary>
        internal IntPtr Handle;

        /// <summary>
        /// These delegates are created once in the constructor and kept in fields, so the instances
        /// handed to the native registrations in SetHandleAndCallbacks stay referenced for as long
        /// as this object lives.
        /// </summary>
        private readonly SocketDataReceivedCallback DataReceivedCallback;

        private readonly ServiceConnectionTerminatedCallback ConnectionTerminatedCallback;

        private readonly SocketReadyToSendCallback ReadyToSendNativeCallback;

        /// <summary>
        /// Created on the first Open and then reused, for the same reason as the callback fields
        /// above.
        /// </summary>
        ServiceConnectionEstablishedCallback ConnectionEstablishedCallback;

        /// <summary>
        /// Non-null only while an Open request is waiting for the native established-callback,
        /// which completes it and then clears it.
        /// </summary>
        TaskCompletionSource<bool> ConnectionTaskSource;

        internal Connection(Peer peer)
        {
            Peer = peer;
            // Handle starts at zero, so Send and SecureSend throw until the connection is
            // established.
            Handle = IntPtr.Zero;

            DataReceivedCallback = OnDataReceived;
            ConnectionTerminatedCallback = ConnectionTerminated;
            ReadyToSendNativeCallback = OnReadyToSend;
        }

        /// <summary>
        /// When you attempt to send Data over a Channel, if that
        /// Channel is already busy sending Data the Data is
        /// queued.
        /// Data is sent out on a first in first out basis so that each
        /// packet is sent in the order received.
        /// To improve performance by avoiding unnecessary delays from busy
        /// wait loops, this function is called when a Channel is ready to
        /// receive more Data.
        /// When this callback fires you should call Send.
        /// </summary>
        public delegate void ReadyToSendCallback(Channel channel, uint availableSpace);

        /// <summary>
        /// When you attempt to send Data over a Channel, if that
        /// Channel is already busy sending Data the Data is
        /// queued.
        /// Data is sent out on a first in first out basis so that each
        /// packet is sent in the order received.
        /// To improve performance by avoiding unnecessary delays from busy
        /// wait loops, this function is fired when a Channel is ready to
        /// receive more Data.
        /// </summary>
        public ReadyToSendCallback ReadyToSend { get; set; }

        /// <summary>
        /// Opens a connection to remote application
        /// </summary>
        public Task Open()
        {
            Log.Debug(LOG_TAG, "Open()");
            // A zero agent handle means the peer's agent is not available, so no native request
            // can be made.
            if (Peer.Agent.Handle == IntPtr.Zero)
            {
                throw new InvalidOperationException(
                    string.Format("This related Peer is not available. Peer.Status={0}", Peer.Status));
            }

            // While a request is pending, a repeated Open returns the same task and does not start
            // a second native request.
            var taskSource = ConnectionTaskSource;
            if (taskSource == null)
            {
                if (ConnectionEstablishedCallback == null)
                    ConnectionEstablishedCallback = OnConnectionEstablished;
                ConnectionTaskSource = taskSource = new TaskCompletionSource<bool>();
                Log.Debug(LOG_TAG, string.Format("AgentRequestServiceConnection({0}, {1})", Peer.Agent.Handle, Peer.Handle));
                // The native call only starts the request; the returned task completes later in
                // OnConnectionEstablished.
                Result result = AgentRequestServiceConnection(Peer.Agent.Handle, Peer.Handle, ConnectionEstablishedCallback, IntPtr.Zero);
                if (result != Result.SAP_RESULT_SUCCESS)
                {
                    // No callback follows a refused request, so a later Open asks again.
                    ConnectionTaskSource = null;
                    throw ExceptionFactory.CreateException(LOG_TAG, result);
                }
            }

            return taskSource.Task;
        }

        /// <summary>
        /// Close an open connection wiht remote device
        /// </summary>
        public void Close()
        {
            // Close and Dispose do the same thing.
            Dispose();
        }

        /// <summary>
        /// Data has been received on the Connection. 
        /// </summary>
        public event EventHandler<DataReceivedEventArgs> DataReceived;

        /// <summary>
        /// Event for handling changes on status 
        /// </summary>
        public event EventHandler<ConnectionStatusEventArgs> StatusChanged;

        /// <summary>
        /// Sends data through spesific channel
        /// </summary>
        public void Send(Channel channel, byte[] data)
        {
            Log.Debug(LOG_TAG, "Send()");
            if (channel == null)
            {
                throw new ArgumentNullException(nameof(channel));
            }
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            // A zero handle means Open has not completed yet or the connection was already closed;
            // both cases are reported as ObjectDisposedException.
            if (Handle == IntPtr.Zero)
            {
                throw new ObjectDisposedException(nameof(Connection),
                    string.Format("Please establish a connection first by calling {0}()", nameof(Open)));
            }
            Log.Debug(LOG_TAG, string.Format("Calling SocketSendData({0}, {1}, {2})", Handle, channel.ID, data.Length));
            // The length goes to native code as uint, so a 1024-byte array sends a payload of
            // 1024. Any non-success code is thrown; for example, a full buffer becomes
            // SapBufferFullException.
            SocketResult result = SocketSendData(Handle, channel.ID, (uint)data.Length, data);
            if (result != SocketResult.SAP_SOCKET_RESULT_SUCCESS)
            {
                throw ExceptionFactory.CreateException(LOG_TAG, result);
            }
        }

        /// <summary>
        /// Sends data securely through spesific channel
        /// </summary>
        public void SecureSend(Channel channel, byte[] data)
        {
            if (channel == null)
            {
                throw new ArgumentNullException(nameof(channel));
            }
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            if (Handle == IntPtr.Zero)
            {
                throw new ObjectDisposedException(nameof(Connection),
                    string.Format("Please establish a connection first by calling {0}()", nameof(Open)));
            }
            // Makes the same checks as Send but calls the secure native send and writes no debug
            // log.
            SocketResult result = SocketSendSecureData(Handle, channel.ID, (uint)data.Length, data);
            if (result != SocketResult.SAP_SOCKET_RESULT_SUCCESS)
            {
                throw ExceptionFactory.CreateException(LOG_TAG, result);
            }
        }

        private void OnDataReceived(IntPtr socket, ushort channelId, uint payloadLength, IntPtr buffer, IntPtr userData)
        {
            Log.Debug(LOG_TAG, string.Format("socket={0} chan={1} len={2} buf={3}", socket, channelId, payloadLength, buffer));
            var bufferObject = new byte[payloadLength];
            // The native bytes are copied into a managed array, so DataReceived handlers get an
            // array that does not depend on the native buffer.
            System.Runtime.InteropServices.Marshal.Copy(buffer, bufferObject, 0, (int)payloadLength);

            Channel channel;
            // The channel id is looked up in the agent's channel map. On a miss a warning is
            // logged, the channel stays null, and the event is still raised.
            if (!Peer.Agent.Channels.TryGetValue(channelId, out channel))
            {
                Log.Warn(LOG_TAG, string.Format("Improper channel id: {0}", channelId));
            }
            DataReceived?.Invoke(this, new DataReceivedEventArgs(Peer, channel, bufferObject));
        }

        private void OnConnectionEstablished(IntPtr peerAgent, IntPtr socket,
            ServiceConnectionResult result, IntPtr userData)
        {
            Log.Debug(LOG_TAG, string.Format("peer={0} socket={1} result={2}", peerAgent, socket, result));
            // A connection that already exists counts as connected, the same as a new one.
            if (result == ServiceConnectionResult.SAP_CONNECTION_SUCCESS ||
                result == ServiceConnectionResult.SAP_CONNECTION_ALREADY_EXIST)
            {
                if ((Handle != IntPtr.Zero) && (Handle != socket))
                {
                    Log.Warn(LOG_TAG, "  the handle is different, updating");
                }
                // Handle and callbacks are set before Status, so StatusChanged handlers can
                // already send. The task result is set afterwards, so awaiting callers resume with
                // Status already Connected.
                SetHandleAndCallbacks(peerAgent, socket);
                Status = ConnectionStatus.Connected;

                ConnectionTaskSource.SetResult(true);
            }
            else
            {
                ConnectionTaskSource.SetException(new InvalidOperationException(
                    $@"Connection failed, {result}"));
            }
            // Clearing the source lets a later Open start a fresh native request.
            ConnectionTaskSource = null;
        }

        /// <summary>
        /// Stores the socket as Handle and registers the data and ready-to-send callbacks on the
        /// socket and the termination callback on the peer agent. Replacing a nonzero handle only
        /// logs a warning; this method does not destroy the previous socket.
        /// </summary>
        internal void SetHandleAndCallbacks(IntPtr peerAgent, IntPtr socket)
        {
            if (Handle != IntPtr.Zero)
            {
                Log.Warn(LOG_TAG, "Changing handle");
            }
            Handle = socket;
            SocketSetDataReceivedCB(Handle, DataReceivedCallback, IntPtr.Zero);
            PeerAgentSetServiceConnectionTerminatedCB(peerAgent, ConnectionTerminatedCallback, IntPtr.Zero);
            SocketSetReadyToSendCB(socket, ReadyToSendNativeCallback, IntPtr.Zero);
        }

        private void OnReadyToSend(IntPtr socket, ushort channelId, uint availableSpace, IntPtr userData)
        {
            Log.Debug(LOG_TAG, string.Format("socket={0} channel={1} space={2} userData={3}", socket, channelId, availableSpace, userData));
            // Without a ReadyToSend delegate the notice is logged and dropped.
            if (ReadyToSend == null)
            {
                Log.Warn(LOG_TAG, "ReadyToSend == null");
                return;
            }
            Channel channel;
            // An unknown channel id is logged, and the delegate is still called, with a null
            // channel.
            if (!Peer.Agent.Channels.TryGetValue(channelId, out channel))
            {
                Log.Warn(LOG_TAG, string.Format("Improper channel id: {0}", channelId));
            }
            ReadyToSend.Invoke(channel, availableSpace);
        }

        /// <summary>
        /// Native termination callback. The reason is only logged, and Status always becomes
        /// ConnectionClosed.
        /// </summary>
        private void ConnectionTerminated(IntPtr peerAgent, IntPtr socket,
            ServiceConnectionTerminatedReason result, IntPtr userData)
        {
            Log.Debug(LOG_TAG, string.Format("socket={0} result={1}", socket, result));
            SocketDestroy(Handle);
            // Zeroing Handle here makes a later Dispose or Close do nothing, so the socket is not
            // destroyed twice through this object.
            Handle = IntPtr.Zero;
            Status = ConnectionStatus.ConnectionClosed;
        }

        protected virtual void Dispose(bool disposing)
        {
            // The handle check makes repeated calls, and calls after termination, do nothing. The
            // disposing flag is not read, so the finalizer path runs the same native teardown.
            if (Handle != IntPtr.Zero)
            {
                // The service connection on the peer is terminated before the socket is destroyed.
                PeerAgentTerminateServiceConnection(Peer.Handle);
                SocketDestroy(Handle);
                Handle = IntPtr.Zero;
                Status = ConnectionStatus.ConnectionClosed;
            }
        }

        ~Connection()
        {
            // Runs only when Dispose was never called, because Dispose suppresses finalization.
            Dispose(false);
        }

        /// <summary>
        /// Disposes object
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
