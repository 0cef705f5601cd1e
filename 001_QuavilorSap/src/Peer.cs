/*
 * Represents one remote peer agent found by an Agent, identified by a stored ID and a native
 * handle. Most properties read their value from the native library on every access through that
 * handle, so their results change once Detach sets the handle to zero. GetAuthentication and
 * SendMessage start native requests and return tasks that the matching native callback completes.
 * Available re-reads the handle to decide whether the peer still matches its stored ID, and the
 * Agent's peer cache uses it to filter peers.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using static Interop;
using static Interop.Sap;

namespace Quavilor.Sap
{
    public class Peer
    {
        internal readonly Agent Agent;
        /// <summary>
        /// Peer-agent ID set at construction. Available compares the ID read from the native handle
        /// against it.
        /// </summary>
        internal readonly uint id;

        /// <summary>
        /// Native peer-agent handle. Detach sets it to zero, and SetHandleAndCallbacks replaces
        /// it only with a non-zero value.
        /// </summary>
        internal nint Handle;

        /// <summary>
        /// Gets the transport type for the peer agent.
        /// </summary>
        public TransportTypes Transport
        {
            get
            {
                // Reads the transport from the native handle on each access and converts it to
                // TransportTypes by numeric value.
                PeerAgentGetTransportType(Handle, out var transportType);
                return (TransportTypes) transportType;
            }
        }

        public Connection Connection { get; internal set; }

        public uint ID => id;

        public string ProfileVersion
        {
            get
            {
                // This property and the three string properties below query the native library on
                // every access and return whatever the out parameter holds.
                PeerAgentGetProfileVersion(Handle, out var v);
                return v;
            }
        }

        public string ApplicationName
        {
            get
            {
                PeerAgentGetAppName(Handle, out var appName);
                return appName;
            }
        }

        public string DeviceName
        {
            get
            {
                PeerAgentGetDeviceName(Handle, out var deviceName);
                return deviceName;
            }
        }

        public string DeviceAddress
        {
            get
            {
                PeerAgentGetDeviceAddress(Handle, out var deviceAddress);
                return deviceAddress;
            }
        }

        public string Vendor
        {
            get
            {
                PeerAgentGetDeviceVendorID(Handle, out var deviceVendor);
                return deviceVendor;
            }
        }

        public PeerStatus Status { get; private set; }

        /// <summary>
        /// Gets the features of the peer agent.
        /// </summary>
        public IEnumerable<FeatureTypes> Features => GetPeerFeaturesFromHandle(Handle);

        internal bool Available
        {
            get
            {
                // Returns false when the ID read from the handle differs from the stored one. It
                // also returns false when a transport or version read from the handle differs from
                // the matching property, which queries the same handle again.
                PeerAgentGetPeerAgentID(Handle, out var id);
                if (id != ID)
                    return false;
                PeerAgentGetTransportType(Handle, out var transport);
                if ((TransportTypes) transport != Transport)
                    return false;
                PeerAgentGetProfileVersion(Handle, out var version);
                if (version != ProfileVersion)
                    return false;
                return true;
            }
        }

        /// <summary>
        /// Gets the peer agent's device authentication information asynchronously.
        /// </summary>
        /// <returns></returns>
        public Task<AuthInfo> GetAuthentication()
        {
            PeerAgentAuthInfoReceivedCallback callback = ReceiveAuthInfoCallback;
            // The task holds the delegate as its state, so the GCHandle below keeps both reachable.
            var authTask = new TaskCompletionSource<AuthInfo>(callback);
            // The GCHandle lets the callback find this TaskCompletionSource through userData. The
            // callback frees it after setting the result; a refused request frees it at once.
            var rooted = GCHandle.Alloc(authTask);
            var result = Interop.Sap.PeerAgentRequestAuthInfo(
                Handle,
                callback,
                GCHandle.ToIntPtr(rooted)
            );
            if (result != Result.SAP_RESULT_SUCCESS)
                rooted.Free();
            result.Assert("sap_peer_agent_request_auth_info");

            return authTask.Task;

            void ReceiveAuthInfoCallback(IntPtr peerAgent, AuthenticationStatus status, IntPtr token, IntPtr userData)
            {
                var handle = GCHandle.FromIntPtr(userData);
                var task = (TaskCompletionSource<AuthInfo>) handle.Target;
                // The token pointer is copied into an AuthenticationToken, and its signature
                // pointer is read as an ANSI string. The native status is cast to AuthInfoStatus
                // by numeric value.
                var authToken = Marshal.PtrToStructure<AuthenticationToken>(token);
                task.SetResult(new AuthInfo(Marshal.PtrToStringAnsi(authToken.signature), (AuthInfoStatus) status));
                handle.Free();
            }
        }

        public Task SendMessage(byte[] content, bool encrypted = false)
        {
            var tcs = new TaskCompletionSource<bool>();
            // userData is a GCHandle that keeps the delegate reachable until it has been called.
            MessageDeliveryStatusCallback callback = MessageDeliveryCallback;
            var rooted = GCHandle.Alloc(callback);
            // encrypted sends 1 as the native flag, otherwise 0. A false return faults the task at
            // once. A true return leaves it to MessageDeliveryCallback, which completes it with
            // true on SAP_MESSAGE_TRANSFER_SUCCESS and with an ExceptionFactory exception
            // otherwise.
            if (!PeerSendMessage(Handle, content, (uint) content.Length, encrypted ? 1 : 0,
                callback, GCHandle.ToIntPtr(rooted)))
            {
                rooted.Free();
                tcs.SetException(new Exception("sap_peer_agent_send_data returned false"));
            }
            return tcs.Task;

            void MessageDeliveryCallback(IntPtr peerAgent, int transactionID, MessageTransferStatus status, IntPtr userData)
            {
                GCHandle.FromIntPtr(userData).Free();
                if (status == MessageTransferStatus.SAP_MESSAGE_TRANSFER_SUCCESS)
                    tcs.SetResult(true);
                else
                    tcs.SetException(ExceptionFactory.CreateException(Service.LOG_TAG, status));
            }
        }

        #region internal methods

        /// <summary>
        /// Static helper that reads the peer-agent ID straight from a native handle, without a Peer
        /// instance.
        /// </summary>
        internal static uint GetPeerIdFromHandle(IntPtr handle)
        {
            PeerAgentGetPeerAgentID(handle, out var id);
            return id;
        }

        /// <summary>
        /// Lazy iterator, so the native queries run each time the sequence is enumerated. Example:
        /// for a peer with only data enabled, it yields FEATURE_DATA and FEATURE_FILE_TRANSFER,
        /// because file transfer is reported without a native query and enum values outside these
        /// five cases are skipped.
        /// </summary>
        internal static IEnumerable<FeatureTypes> GetPeerFeaturesFromHandle(IntPtr handle)
        {
            foreach (FeatureTypes feature in Enum.GetValues(typeof(FeatureTypes)))
                switch (feature)
                {
                    case FeatureTypes.FEATURE_AUTH_DEVICE_CERTIFICATE:
                    case FeatureTypes.FEATURE_AUTH_DEVICE_REGISTRATION_ID:
                    case FeatureTypes.FEATURE_AUTH_USER_CERTIFICATE:
                    case FeatureTypes.FEATURE_DATA:
                        if (Interop.Sap.PeerIsFeatureEnabled(handle, (Feature) feature))
                            yield return feature;
                        break;

                    case FeatureTypes.FEATURE_FILE_TRANSFER:
                        // File transfer is yielded unconditionally, with no native query.
                        yield return feature;
                        break;

                    default:
                        continue;
                }
        }

        internal Peer(Agent agent, uint id)
        {
            Agent = agent;
            this.id = id;
            Connection = new Connection(this);
        }

        internal void SetStatus(PeerAgentStatus status, PeerAgentFoundResult foundResult)
        {
            Status = status == PeerAgentStatus.SAP_PEER_AGENT_STATUS_AVAILABLE ? PeerStatus.Found : foundResult switch
            {
                PeerAgentFoundResult.SAP_PEER_AGENT_FOUND_RESULT_SERVICE_NOT_FOUND => PeerStatus.ServiceNotFound,
                PeerAgentFoundResult.SAP_PEER_AGENT_FOUND_RESULT_TIMEDOUT => PeerStatus.TimedOut,
                PeerAgentFoundResult.SAP_PEER_AGENT_FOUND_RESULT_INTERNAL_ERROR => PeerStatus.Error,
                _ => PeerStatus.NotConnected
            };
        }

        /// <summary>
        /// Requests a service connection; the task completes once the connection is established.
        /// </summary>
        internal Task Open()
        {
            var tcs = new TaskCompletionSource<bool>();
            // userData is a GCHandle that keeps the delegate reachable until it has been called.
            ServiceConnectionEstablishedCallback callback = ConnectionEstablished;
            var rooted = GCHandle.Alloc(callback);
            var requested = AgentRequestServiceConnection(Agent.Handle, Handle, callback, GCHandle.ToIntPtr(rooted));
            if (requested != Result.SAP_RESULT_SUCCESS)
                rooted.Free();
            requested.Assert("sap_agent_request_service_connection");
            return tcs.Task;

            void ConnectionEstablished(IntPtr peerAgent, IntPtr socket, ServiceConnectionResult result, IntPtr userData)
            {
                GCHandle.FromIntPtr(userData).Free();
                Connection.Established(peerAgent, socket, result);
                if (Connection.Status == ConnectionStatus.Connected)
                    tcs.SetResult(true);
                else
                    tcs.SetException(new SapException(result.ToString()));
            }
        }

        /// <summary>
        /// Zeroes the handle. Agent.PeerCache.Invalidate calls this before a new peer search.
        /// </summary>
        internal void Detach()
        {
            Handle = IntPtr.Zero;
        }

        internal void SetHandleAndCallbacks(IntPtr handle)
        {
            // A zero handle is ignored, so the current handle is kept.
            if (handle == IntPtr.Zero)
                return;
            Handle = handle;
        }
        #endregion
    }
}
