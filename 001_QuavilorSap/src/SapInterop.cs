/*
 * Declares the managed side of the native accessory library libsap-client-stub-api.so.1: result
 * and role enums, the token structure, callback delegate types and the P/Invoke entry points.
 * Native calls report a Result, SocketResult or bool rather than throwing. Asynchronous calls
 * report back through a delegate plus an opaque userData pointer, which this library often fills
 * with a GCHandle. Delegates are turned into native function pointers, and the native side can
 * only call one while the managed delegate is still reachable. Strings and byte arrays are
 * converted by the default marshaler for the duration of each call.
 */
using System;
using System.Runtime.InteropServices;
using Quavilor.Sap;

namespace Quavilor.Sap
{
    /// <summary>
    /// Values follow declaration order: SUCCESS is 0 and INVALID_ARGUMENTS is 1.
    /// </summary>
    internal enum AgentDeinitializedResult
    {
        SAP_AGENT_DEINITIALIZED_RESULT_SUCCESS,
        SAP_AGENT_DEINITIALIZED_RESULT_INVALID_ARGUMENTS
    }

    /// <summary>
    /// SUCCESS is 0, DUPLICATED 1 and INVALID_ARGUMENTS 2, and INTERNAL_ERROR is fixed at 255. The
    /// callback receives these as plain integers, so the values have to match the native codes.
    /// </summary>
    internal enum AgentInitializedResult
    {
        SAP_AGENT_INITIALIZED_RESULT_SUCCESS,
        SAP_AGENT_INITIALIZED_RESULT_DUPLICATED,
        SAP_AGENT_INITIALIZED_RESULT_INVALID_ARGUMENTS,
        SAP_AGENT_INITIALIZED_RESULT_INTERNAL_ERROR = 255
    }

    /// <summary>
    /// PROVIDER is 0 and CONSUMER is 1. GetAgent passes the value straight to sap_agent_initialize.
    /// </summary>
    internal enum AgentRole
    {
        SAP_AGENT_ROLE_PROVIDER,
        SAP_AGENT_ROLE_CONSUMER
    }

    // Native codes shared by both parts; the values follow stubs/sap/sap.h.
    internal enum Result
    {
        SAP_RESULT_SUCCESS, SAP_RESULT_FAILURE, SAP_RESULT_INVALID_ARGUMENTS, SAP_RESULT_PERMISSION_DENIED,
        SAP_RESULT_TIMEOUT, SAP_RESULT_MAX_EXCEEDED, SAP_RESULT_INVALID_FILE, SAP_RESULT_NO_SPACE, SAP_RESULT_REJECTED
    }

    internal enum ServiceConnectionResult
    {
        SAP_CONNECTION_SUCCESS, SAP_CONNECTION_ALREADY_EXIST, SAP_CONNECTION_FAILURE_DEVICE_UNREACHABLE,
        SAP_CONNECTION_FAILURE_INVALID_PEERAGENT, SAP_CONNECTION_FAILURE_PEERAGENT_REJECTED
    }

    internal enum ServiceConnectionTerminatedReason
    {
        SAP_CONNECTION_TERMINATED_REASON_PEER_DISCONNECTED, SAP_CONNECTION_TERMINATED_REASON_DEVICE_DETACHED,
        SAP_CONNECTION_TERMINATED_REASON_UNKNOWN
    }

    internal enum FileTransfer
    {
        SAP_FT_TRANSFER_SUCCESS, SAP_FT_TRANSFER_FAIL_CHANNEL_IO, SAP_FT_TRANSFER_FAIL_FILE_IO,
        SAP_FT_TRANSFER_FAIL_CMD_DROPPED, SAP_FT_TRANSFER_FAIL_PEER_UNRESPONSIVE, SAP_FT_TRANSFER_FAIL_PEER_CONN_LOST,
        SAP_FT_TRANSFER_FAIL_PEER_CANCELLED, SAP_FT_TRANSFER_FAIL_SPACE_NOT_AVAILABLE
    }

    internal enum CertificateType
    {
        SAP_CERTIFICATE_TYPE_NONE, SAP_CERTIFICATE_TYPE_DEVICE, SAP_CERTIFICATE_TYPE_REGISTRATION_ID,
        SAP_CERTIFICATE_TYPE_USER
    }
}

internal static partial class Interop
{
    /// <summary>
    /// Read from native memory with Marshal.PtrToStructure, so field order and sizes have to follow
    /// the native layout: a certificate type, then a pointer to the signature string.
    /// </summary>
    internal struct AuthenticationToken
    {
        public readonly CertificateType type;
        public readonly nint signature;
        /// <summary>
        /// Decodes the signature pointer as a null-terminated ANSI string each time it is read. A
        /// zero pointer gives null.
        /// </summary>
        public string Signature => Marshal.PtrToStringAnsi(signature);
    }

    internal static partial class Sap
    {
        internal enum TransportType { SAP_TRANSPORT_TYPE_BT = 1, SAP_TRANSPORT_TYPE_BLE = 2, SAP_TRANSPORT_TYPE_TCP = 4, SAP_TRANSPORT_TYPE_USB = 8 }

        internal enum DeviceStatus { SAP_DEVICE_DETACHED, SAP_DEVICE_ATTACHED }

        internal enum PeerAgentStatus { SAP_PEER_AGENT_STATUS_AVAILABLE, SAP_PEER_AGENT_STATUS_UNAVAILABLE }

        internal enum AuthenticationStatus
        {
            SAP_AUTHENTICATION_SUCCESS, SAP_AUTHENTICATION_FAILURE_TOKEN_NOT_GENERATED,
            SAP_AUTHENTICATION_FAILURE_PEER_AGENT_NOT_SUPPORTED
        }

        internal enum PeerAgentFoundResult
        {
            SAP_PEER_AGENT_FOUND_RESULT_FOUND, SAP_PEER_AGENT_FOUND_RESULT_DEVICE_NOT_CONNECTED,
            SAP_PEER_AGENT_FOUND_RESULT_SERVICE_NOT_FOUND, SAP_PEER_AGENT_FOUND_RESULT_TIMEDOUT,
            SAP_PEER_AGENT_FOUND_RESULT_NO_MORE_PEER_AGENTS, SAP_PEER_AGENT_FOUND_RESULT_CONNECTION_LOST,
            SAP_PEER_AGENT_FOUND_RESULT_INTERNAL_ERROR = 255, SAP_PEER_AGENT_FOUND_RESULT_SUCCESS = 0
        }

        #region delegates

        /// <summary>
        /// The callback delegates below use the C calling convention. Each instance passed to a
        /// native registration must stay reachable while the native side may still invoke it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void AgentDeinitializedCallback(nint agent, AgentDeinitializedResult result, nint userData);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void AgentInitializedCallback(nint agent, AgentInitializedResult result, nint userData);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void DataReceivedCallback(nint peerAgent, uint payloadLength, nint buffer, nint userData);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void DeviceStatusChangedCallback(DeviceStatus deviceStatus, TransportType transportType, nint userData);

        /// <summary>
        /// filePath arrives as a native string and is converted to a managed string for the call.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void FileTransferDoneCallback(nint fileTransaction, FileTransfer result, string filePath, nint userData);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void FileTransferIncomingFileCallback(nint peerAgent, nint fileTransaction, string filePath,
            nint userData);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void FileTransferProgressCallback(nint fileTransaction, ushort percentageProgress, nint userData);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void MessageDeliveryStatusCallback(nint peerAgent, int transactionID,
            MessageTransferStatus status, nint userData);

        /// <summary>
        /// authenticationToken points to native memory holding an AuthenticationToken, which
        /// Peer.GetAuthentication copies out inside the callback.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void PeerAgentAuthInfoReceivedCallback(nint peerAgent, AuthenticationStatus status, nint authenticationToken, nint userData);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void PeerAgentUpdatedCallback(nint peerAgent, PeerAgentStatus status, PeerAgentFoundResult foundResult,
            nint userData);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void ServiceConnectionEstablishedCallback(nint peerAgent, nint socket, ServiceConnectionResult result,
            nint userData);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void ServiceConnectionRequestedCallback(nint peerAgent, nint socket, ServiceConnectionResult result,
            nint userData);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void ServiceConnectionTerminatedCallback(nint peerAgent, nint socket,
            ServiceConnectionTerminatedReason result, nint userData);

        /// <summary>
        /// Delivers the socket, a channel ID, a byte count and a pointer to the received bytes.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void SocketDataReceivedCallback(nint socket, ushort channelId, uint payloadLength, nint buffer,
            nint userData);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void SocketReadyToSendCallback(nint socket, ushort channelId, uint availableSpace, nint userData);

        #endregion

        /// <summary>
        /// Creates a native agent handle. GetAgent and Service.IsSupported call it, and handles are
        /// released with AgentDestroy.
        /// </summary>
        [DllImport("libsap-client-stub-api.so.1", EntryPoint = "sap_agent_create", CallingConvention = CallingConvention.Cdecl)]
        internal static extern Result AgentCreate(out nint agent);

        [DllImport("libsap-client-stub-api.so.1", EntryPoint = "sap_agent_destroy", CallingConvention = CallingConvention.Cdecl)]
        internal static extern Result AgentDestroy(nint agent);

        /// <summary>
        /// profileID is marshaled as a native string. The outcome arrives later through callback,
        /// together with the given userData.
        /// </summary>
        [DllImport("libsap-client-stub-api.so.1", EntryPoint = "sap_agent_initialize", CallingConvention = CallingConvention.Cdecl)]
        internal static extern Result AgentInitialize(
            nint agent,
            string profileID,
            AgentRole role,
            AgentInitializedCallback callback,
            nint userData
        );

        [DllImport("libsap-client-stub-api.so.1", EntryPoint = "sap_agent_deinitialize", CallingConvention = CallingConvention.Cdecl)]
        internal static extern Result AgentDeinitialize(
            nint agent,
            AgentDeinitializedCallback callback,
            nint userData
        );

        [DllImport("libsap-client-stub-api.so.1", EntryPoint = "sap_peer_agent_destroy", CallingConvention = CallingConvention.Cdecl)]
        internal static extern Result PeerAgentDestroy(nint peerAgent);

        /// <summary>
        /// Entry points that give no CallingConvention use the platform default, which on Linux is
        /// the same C convention that the others state.
        /// </summary>
        [DllImport("libsap-client-stub-api.so.1", EntryPoint = "sap_peer_agent_get_peer_agent_id")]
        internal static extern Result PeerAgentGetPeerAgentID(nint peerAgent, out uint peerAgentID);

        /// <summary>
        /// Each out string parameter receives a native string that the marshaler converts to a
        /// managed string.
        /// </summary>
        [DllImport("libsap-client-stub-api.so.1", EntryPoint = "sap_peer_agent_get_profile_version")]
        internal static extern Result PeerAgentGetProfileVersion(nint peerAgent, out string profileVersion);

        [DllImport("libsap-client-stub-api.so.1", EntryPoint = "sap_peer_agent_get_app_name")]
        internal static extern Result PeerAgentGetAppName(nint peerAgent, out string appName);

        [DllImport("libsap-client-stub-api.so.1", EntryPoint = "sap_peer_agent_get_device_name")]
        internal static extern Result PeerAgentGetDeviceName(nint peerAgent, out string deviceName);

        [DllImport("libsap-client-stub-api.so.1", EntryPoint = "sap_peer_agent_get_device_address")]
        internal static extern Result PeerAgentGetDeviceAddress(nint peerAgent, out string deviceAddress);

        [DllImport("libsap-client-stub-api.so.1", EntryPoint = "sap_peer_agent_get_device_vendor_id")]
        internal static extern Result PeerAgentGetDeviceVendorID(nint peerAgent, out string vendorID);

        [DllImport("libsap-client-stub-api.so.1", EntryPoint = "sap_peer_agent_get_transport_type")]
        internal static extern Result PeerAgentGetTransportType(nint peerAgent, out TransportType transportType);

        /// <summary>
        /// Starts a peer search. Updates arrive through callback, which Agent.FindPeers uses to
        /// complete its task.
        /// </summary>
        [DllImport("libsap-client-stub-api.so.1", EntryPoint = "sap_agent_find_peer_agent", CallingConvention = CallingConvention.Cdecl)]
        internal static extern Result AgentFindPeerAgent(nint agent, PeerAgentUpdatedCallback callback, nint userData);

        [DllImport("libsap-client-stub-api.so.1", EntryPoint = "sap_agent_request_service_connection")]
        internal static extern Result AgentRequestServiceConnection(nint agent, nint peerAgent,
            ServiceConnectionEstablishedCallback callback, nint userData);

        /// <summary>
        /// Registers the handler the native side calls when a peer requests a service connection.
        /// That handler answers with the accept or reject calls below.
        /// </summary>
        [DllImport("libsap-client-stub-api.so.1", EntryPoint = "sap_agent_set_service_connection_requested_cb")]
        internal static extern Result AgentSetServiceConnectionRequestedCB(nint agent,
            ServiceConnectionRequestedCallback callback, nint userData);

        [DllImport("libsap-client-stub-api.so.1", EntryPoint = "sap_peer_agent_set_service_connection_terminated_cb")]
        internal static extern Result PeerAgentSetServiceConnectionTerminatedCB(nint peerAgent,
            ServiceConnectionTerminatedCallback callback, nint userData);

        [DllImport("libsap-client-stub-api.so.1", EntryPoint = "sap_peer_agent_accept_service_connection")]
        internal static extern Result PeerAgentAcceptServiceConnection(nint peerAgent);

        [DllImport("libsap-client-stub-api.so.1", EntryPoint = "sap_peer_agent_reject_service_connection")]
        internal static extern Result PeerAgentRejectServiceConnection(nint peerAgent);

        [DllImport("libsap-client-stub-api.so.1", EntryPoint = "sap_peer_agent_terminate_service_connection")]
        internal static extern Result PeerAgentTerminateServiceConnection(nint peerAgent);

        [DllImport("libsap-client-stub-api.so.1", EntryPoint = "sap_peer_agent_request_auth_info")]
        internal static extern Result PeerAgentRequestAuthInfo(nint peerAgent, PeerAgentAuthInfoReceivedCallback callback, nint userData);

        /// <summary>
        /// The byte array is passed as a pointer to its elements for the duration of the call, and
        /// payloadLength tells the native side how many bytes to read. Connection.Send passes the
        /// full array length.
        /// </summary>
        [DllImport("libsap-client-stub-api.so.1", EntryPoint = "sap_socket_send_data")]
        internal static extern SocketResult SocketSendData(
            nint socket,
            ushort channelID,
            uint payloadLength,
            byte[] buffer
        );

        [DllImport("libsap-client-stub-api.so.1", EntryPoint = "sap_socket_send_secure_data")]
        internal static extern SocketResult SocketSendSecureData(
            nint socket,
            ushort channelID,
            uint payloadLength,
            byte[] buffer
        );

        [DllImport("libsap-client-stub-api.so.1", EntryPoint = "sap_socket_set_data_received_cb")]
        internal static extern Result SocketSetDataReceivedCB(
            nint socket,
            SocketDataReceivedCallback callback,
            nint userData
        );

        [DllImport("libsap-client-stub-api.so.1", EntryPoint = "sap_socket_set_ready_to_send_cb")]
        internal static extern Result SocketSetReadyToSendCB(nint socket, SocketReadyToSendCallback callback,
            nint userData);

        /// <summary>
        /// Releases a socket handle. Connection calls it before adopting a new socket.
        /// </summary>
        [DllImport("libsap-client-stub-api.so.1", EntryPoint = "sap_socket_destroy")]
        internal static extern Result SocketDestroy(nint socket);

        /// <summary>
        /// Registers a device-status callback that is not bound to any agent handle. Service keeps
        /// the delegate in a static field.
        /// </summary>
        [DllImport("libsap-client-stub-api.so.1", EntryPoint = "sap_set_device_status_changed_cb")]
        internal static extern Result SetDeviceStatusChangedCB(DeviceStatusChangedCallback callback, nint userData);

        [DllImport("libsap-client-stub-api.so.1", EntryPoint = "sap_file_transfer_destroy")]
        internal static extern Result FileTransferDestroy(nint fileTransaction);

        /// <summary>
        /// Takes an agent handle, unlike the other file-transfer calls, which take a transaction or
        /// peer handle.
        /// </summary>
        [DllImport("libsap-client-stub-api.so.1", EntryPoint = "sap_file_transfer_set_incoming_file_cb")]
        internal static extern Result FileTransferSetIncomingFileCB(
            nint agent,
            FileTransferIncomingFileCallback callback,
            nint userData
        );

        [DllImport("libsap-client-stub-api.so.1", EntryPoint = "sap_file_transfer_set_progress_cb")]
        internal static extern Result FileTransferSetProgressCB(nint fileTransaction,
            FileTransferProgressCallback callback, nint userData);

        [DllImport("libsap-client-stub-api.so.1", EntryPoint = "sap_file_transfer_set_done_cb")]
        internal static extern Result FileTransferSetDoneCB(
            nint fileTransaction,
            FileTransferDoneCallback callback,
            nint userData
        );

        /// <summary>
        /// Starts sending a file to a peer and returns the new transaction handle through
        /// fileTransaction.
        /// </summary>
        [DllImport("libsap-client-stub-api.so.1", EntryPoint = "sap_file_transfer_send")]
        internal static extern Result FileTransferSend(nint peerAgent, string filePath, out nint fileTransaction);

        /// <summary>
        /// IncomingFileTransfer.Receive passes a directory here after checking that it exists.
        /// </summary>
        [DllImport("libsap-client-stub-api.so.1", EntryPoint = "sap_file_transfer_receive")]
        internal static extern Result FileTransferReceive(
            nint fileTransaction,
            string filePath
        );

        /// <summary>
        /// Used by IncomingFileTransfer.Cancel; OutgoingFileTransfer.Cancel uses FileTransferCancel
        /// below instead.
        /// </summary>
        [DllImport("libsap-client-stub-api.so.1", EntryPoint = "sap_file_transfer_reject")]
        internal static extern Result FileTransferReject(nint fileTransaction);

        [DllImport("libsap-client-stub-api.so.1", EntryPoint = "sap_file_transfer_cancel")]
        internal static extern Result FileTransferCancel(
            nint fileTransaction
        );

        /// <summary>
        /// Registers the agent-level message handler. GetAgent passes the agent handle as userData.
        /// </summary>
        [DllImport("libsap-client-stub-api.so.1", EntryPoint = "sap_agent_set_data_received_cb")]
        internal static extern Result SetDataReceivedCB(nint agent, DataReceivedCallback callback, nint userData);

        /// <summary>
        /// The bool return uses the default marshaling: a 4-byte integer in which any non-zero
        /// value means true.
        /// </summary>
        [DllImport("libsap-client-stub-api.so.1", EntryPoint = "sap_peer_agent_is_feature_enabled", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool PeerIsFeatureEnabled(nint agent, Feature feature);

        /// <summary>
        /// Returns a bool rather than a Result, with the same marshaling as PeerIsFeatureEnabled.
        /// encryptData is 1 or 0, and the delivery status arrives later through callback.
        /// </summary>
        [DllImport("libsap-client-stub-api.so.1", EntryPoint = "sap_peer_agent_send_data", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool PeerSendMessage(nint peerAgent, byte[] buffer, uint payloadLength, int encryptData,
            MessageDeliveryStatusCallback callback, nint userData);
    }
}
