using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Quavilor.Sap
{
    /// <summary>
    /// Enum for status when peer is a raise event.
    /// </summary>
    public enum PeerStatus
    {
        /// <summary>
        /// The peer agent is in the found state.
        /// </summary>
        Found,

        /// <summary>
        /// The target device is in the disconnected state.
        /// </summary>
        NotConnected,

        /// <summary>
        /// The peer agent is in the service not found state.
        /// </summary>
        ServiceNotFound,

        /// <summary>
        /// The peer agent is in the timed out state.
        /// </summary>
        TimedOut,

        /// <summary>
        /// The peer agent is in the error state.
        /// </summary>
        Error
    }

    /// <summary>
    /// Wraps one native peer agent handle; all detail properties query the native handle on every
    /// read, so they reflect whatever the handle holds at that moment.
    /// </summary>
    public class Peer
    {
        private const string LOG_TAG = "Quavilor.Sap";
        internal readonly Agent Agent;
        /// <summary>
        /// Read once at construction, so it keeps the value from the first handle even after
        /// SetHandleAndCallbacks swaps the handle.
        /// </summary>
        internal readonly uint id;
        /// <summary>
        /// Set to IntPtr.Zero by Detach after the native agent is destroyed; later property
        /// reads then pass a zero handle to the native calls.
        /// </summary>
        internal IntPtr Handle;

        /// <summary>
        /// Kept in a field so the delegate handed to native code stays reachable until the auth
        /// reply arrives; a delegate held only by native code could be collected first.
        /// </summary>
        private Interop.Sap.PeerAgentAuthInfoReceivedCallback AuthInfoReceivedCallback;
        private AuthInfo AuthInfo;
        private TaskCompletionSource<AuthInfo> AuthInfoTaskSource;

        private IEnumerable<FeatureTypes> features;

        internal Peer(Agent agent, IntPtr peerAgent)
        {
            Handle = peerAgent;
            Agent = agent;
            // Every peer starts as NotConnected; only SetStatus moves it to Found, so Available is
            // false until a found event is applied.
            Status = PeerStatus.NotConnected;
            Connection = new Connection(this);

            // A zero handle yields ID 0 and an error log rather than an exception.
            id = GetPeerIdFromHandle(peerAgent);
            Interop.Sap.TransportType transport;
            Interop.Sap.PeerAgentGetTransportType(Handle, out transport);
            Transport = (TransportTypes)transport;

            Tizen.Log.Debug(LOG_TAG, string.Format("[{0}] DeviceName      {1}", id, DeviceName));
            Tizen.Log.Debug(LOG_TAG, string.Format("[{0}] DeviceAddress   {1}", id, DeviceAddress));
            Tizen.Log.Debug(LOG_TAG, string.Format("[{0}] Vendor          {1}", id, Vendor));
            Tizen.Log.Debug(LOG_TAG, string.Format("[{0}] ApplicationName {1}", id, ApplicationName));
            Tizen.Log.Debug(LOG_TAG, string.Format("[{0}] ProfileVersion  {1}", id, ProfileVersion));
            // Reading Features here fills and caches the feature list from the handle given at
            // construction.
            Tizen.Log.Debug(LOG_TAG, string.Format("[{0}] Features  {1}", id, string.Join(" ", Features.Select(f => f.ToString()))));
        }

        /// <summary>
        /// Gets or sets the transport type of this peer agent.
        /// </summary>
        /// <value>The type of the transport.</value> 
        public TransportTypes Transport
        {
            get; private set;
        }

        /// <summary>
        /// Gets the connection to the peer agent
        /// </summary>
        /// <value>The connection to the peer agent</value>
        public Connection Connection { get; internal set; }

        /// <summary>
        /// Gets the identifier of the peer agent.
        /// </summary>
        /// <value>The identifier of the peer agent.</value> 
        public uint ID
        {
            get
            {
                return id;
            }
        }

        /// <summary>
        /// Gets the profile version of the service profile associated with the peer agent
        /// using a SAP_PEER_AGENT_FOUND_EVENT.
        /// </summary>
        /// <value>The profile version of the service profile</value> 
        public string ProfileVersion
        {
            get
            {
                string profileVersion;
                Interop.Sap.PeerAgentGetProfileVersion(Handle, out profileVersion);
                return profileVersion;
            }
        }

        /// <summary>
        /// Gets the application name of the peer agent
        /// </summary>
        /// <value>The application name of the peer agent</value> 
        public string ApplicationName
        {
            get
            {
                string appName;
                Interop.Sap.PeerAgentGetAppName(Handle, out appName);
                return appName;
            }
        }

        /// <summary>
        /// Gets the device name of the peer agent.
        /// </summary>
        /// <value>The device name of the peer agent.</value> 
        public string DeviceName
        {
            get
            {
                string deviceName;
                Interop.Sap.PeerAgentGetDeviceName(Handle, out deviceName);
                return deviceName;
            }
        }

        /// <summary>
        /// Gets the address of the device.
        /// </summary>
        /// <remarks>
        /// If the transport type is WRT, it can be MAC-address.
        /// If the transport type is BONJOUR, IP-address.
        /// </remarks>
        /// <value>The address of the device.</value>
        public string DeviceAddress
        {
            get
            {
                string deviceAddress;
                Interop.Sap.PeerAgentGetDeviceAddress(Handle, out deviceAddress);
                return deviceAddress;
            }
        }

        /// <summary>
        /// Gets the Vendor ID of the peer device
        /// </summary>
        /// <value>The Vendor ID of the peer device.</value>
        public string Vendor
        {
            get
            {
                string vendorID;
                Interop.Sap.PeerAgentGetDeviceVendorID(Handle, out vendorID);
                return vendorID;
            }
        }

        /// <summary>
        /// Gets the peer agent status.
        /// </summary>
        /// <value>The peer agent status.</value> 
        public PeerStatus Status
        {
            get; private set;
        }

        /// <summary>
        /// Gets the feature types of the peer agent.
        /// </summary>
        /// <value>The features.</value>
        public IEnumerable<FeatureTypes> Features
        {
            get
            {
                // Computed once and cached; a handle replaced later does not refresh the list.
                if (features == null)
                {
                    features = GetPeerFeaturesFromHandle(Handle);
                }

                return features;
            }
        }

        internal bool Available
        {
            get
            {
                return Status == PeerStatus.Found;
            }
        }

        /// <summary>
        /// Get the unique public session identifier
        /// </summary>
        public Task<AuthInfo> GetAuthentication()
        {
            // Only the first call issues a native request; calls before the reply arrives share
            // the same task. After a successful reply the source is cleared, so the next call asks
            // again.
            var taskSource = AuthInfoTaskSource;
            if (taskSource == null)
            {
                AuthInfoReceivedCallback = OnAuthInfoReceived;
                // The source exists before the native request is sent, so a reply that comes
                // during the call finds it.
                AuthInfoTaskSource = taskSource = new TaskCompletionSource<AuthInfo>();
                var result = Interop.Sap.PeerAgentRequestAuthInfo(Handle, AuthInfoReceivedCallback, IntPtr.Zero);
                // No reply follows a refused request, so a later call asks again.
                if (result != Result.SAP_RESULT_SUCCESS)
                {
                    AuthInfoTaskSource = null;
                    throw ExceptionFactory.CreateException(LOG_TAG, result);
                }
            }
            return taskSource.Task;
        }

        /// <summary>
        /// Sends a message.
        /// </summary>
        /// <param name="content">The message content to send</param>
        /// <param name="encrypted">if set to <c>true</c> [encrypted].</param>
        /// <returns>Task the SendMessage.</returns>
        public Task SendMessage(byte[] content, bool encrypted = false)
        {
            // A new source per call, so concurrent sends each complete their own task.
            TaskCompletionSource<bool> taskSource = new TaskCompletionSource<bool>();

            // The lambda captures content and the task source. Passing null content throws before
            // any native call because of content.Length. userData is a GCHandle that keeps the
            // lambda reachable until the native side has called it.
            Interop.Sap.MessageDeliveryStatusCallback callback =
                (peerAgent, transactionID, status, userData) =>
                {
                    GCHandle.FromIntPtr(userData).Free();
                    Tizen.Log.Debug(LOG_TAG, string.Format("len={0} status={1}", content.Length, status));
                    if (status != Interop.Sap.MessageTransferStatus.Success)
                    {
                        // Failing transfers fault the task with an exception built from the native
                        // status. SetException throws if the task is already completed.
                        taskSource?.SetException(ExceptionFactory.CreateException(LOG_TAG, status));
                        return;
                    }
                    taskSource?.TrySetResult(true);
                };
            var rooted = GCHandle.Alloc(callback);
            // A refused send calls nothing back, so its task faults at once.
            if (!Interop.Sap.PeerSendMessage(Handle, content, (uint)content.Length, encrypted ? 1 : 0, callback, GCHandle.ToIntPtr(rooted)))
            {
                rooted.Free();
                taskSource.SetException(ExceptionFactory.CreateException(LOG_TAG, Result.SAP_RESULT_FAILURE));
            }

            return taskSource.Task;
        }

        /// <summary>
        /// Returns 0 instead of throwing when the handle is zero.
        /// </summary>
        internal static uint GetPeerIdFromHandle(IntPtr handle)
        {
            if (handle != IntPtr.Zero)
            {
                uint peerAgentId;
                Interop.Sap.PeerAgentGetPeerAgentID(handle, out peerAgentId);
                return peerAgentId;
            }
            Tizen.Log.Error(LOG_TAG, "Handle parameter is 0 / NULL");
            return 0;
        }

        internal static IEnumerable<FeatureTypes> GetPeerFeaturesFromHandle(IntPtr handle)
        {
            var featureList = new List<FeatureTypes>();
            if (handle != IntPtr.Zero)
            {
                // Probes every native feature value. Any value besides socket and message that
                // reports enabled makes ConvertFeatureEnum throw.
                foreach (Interop.Sap.Feature feature in Enum.GetValues(typeof(Interop.Sap.Feature)))
                {
                    if (Interop.Sap.PeerIsFeatureEnabled(handle, feature))
                    {
                        featureList.Add(ConvertFeatureEnum(feature));
                    }
                }
                uint peerAgentId;
                Interop.Sap.PeerAgentGetPeerAgentID(handle, out peerAgentId);
            }
            else
            {
                Tizen.Log.Error(LOG_TAG, "Handle parameter is 0 / NULL");
            }
            return featureList;
        }

        /// <summary>
        /// Only AVAILABLE together with FOUND is the normal Found case; otherwise foundResult alone
        /// decides the status. An unknown result throws and leaves Status unchanged.
        /// </summary>
        internal void SetStatus(Interop.Sap.PeerAgentStatus status, Interop.Sap.PeerAgentFoundResult foundResult)
        {
            if (status == Interop.Sap.PeerAgentStatus.SAP_PEER_AGENT_STATUS_AVAILABLE && foundResult == Interop.Sap.PeerAgentFoundResult.SAP_PEER_AGENT_FOUND_RESULT_FOUND)
            {
                Tizen.Log.Debug(LOG_TAG, string.Format(" {0} -> Found", Status));
                Status = PeerStatus.Found;
            }
            else
            {
                Tizen.Log.Debug(LOG_TAG, string.Format(" {0} -> {1} / {2}", Status, status, foundResult));
                switch (foundResult)
                {
                    case Interop.Sap.PeerAgentFoundResult.SAP_PEER_AGENT_FOUND_RESULT_FOUND: // but status != Interop.Sap.PeerAgentStatus.SAP_PEER_AGENT_STATUS_AVAILABLE
                        Tizen.Log.Warn(LOG_TAG, "foundResult=FOUND_RESULT_FOUND but status=STATUS_UNAVAILABLE - strange");
                        // Still treated as Found so the peer remains usable despite the
                        // inconsistent status.
                        Status = PeerStatus.Found;
                        break;
                    case Interop.Sap.PeerAgentFoundResult.SAP_PEER_AGENT_FOUND_RESULT_DEVICE_NOT_CONNECTED:
                        Status = PeerStatus.NotConnected;
                        break;
                    case Interop.Sap.PeerAgentFoundResult.SAP_PEER_AGENT_FOUND_RESULT_SERVICE_NOT_FOUND:
                        Status = PeerStatus.ServiceNotFound;
                        break;
                    case Interop.Sap.PeerAgentFoundResult.SAP_PEER_AGENT_FOUND_RESULT_TIMEDOUT:
                        Status = PeerStatus.TimedOut;
                        break;
                    case Interop.Sap.PeerAgentFoundResult.SAP_PEER_AGENT_FOUND_RESULT_INTERNAL_ERROR:
                        Status = PeerStatus.Error;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(foundResult));
                }
            }
        }

        /// <summary>
        /// The connection is disposed before the native agent is destroyed, then the handle is
        /// cleared so later calls see zero instead of a freed pointer.
        /// </summary>
        internal void Detach()
        {
            Connection.Dispose();
            Interop.Sap.PeerAgentDestroy(Handle);
            Handle = IntPtr.Zero;
        }

        /// <summary>
        /// Only the handle is replaced; ID and cached Features keep their earlier values.
        /// </summary>
        internal void SetHandleAndCallbacks(IntPtr handle)
        {
            Handle = handle;
        }

        static private FeatureTypes ConvertFeatureEnum(Interop.Sap.Feature feature)
        {
            switch (feature)
            {
                case Interop.Sap.Feature.SAP_FEATURE_SOCKET:
                    return FeatureTypes.Socket;
                case Interop.Sap.Feature.SAP_FEATURE_MESSAGE:
                    return FeatureTypes.Message;
            }
            throw new ArgumentOutOfRangeException("Quavilor.Sap.Feature");
        }

        /// <summary>
        /// The token is read from tokenPtr without a zero check.
        /// </summary>
        private void OnAuthInfoReceived(IntPtr peerAgent, Interop.Sap.AuthenticationStatus status, IntPtr tokenPtr, IntPtr userData)
        {
            var token = Marshal.PtrToStructure<Interop.AuthenticationToken>(tokenPtr);
            Tizen.Log.Debug(LOG_TAG, $" Status: {status}, Type cert: {token.type} Token: {token.signature}");

            switch (status)
            {
                case Interop.Sap.AuthenticationStatus.SAP_AUTHENTICATION_SUCCESS:
                    AuthInfo = new AuthInfo(token.Signature, AuthInfoStatus.Success);
                    break;
                case Interop.Sap.AuthenticationStatus.SAP_AUTHENTICATION_FAILURE_TOKEN_NOT_GENERATED:
                    AuthInfo = new AuthInfo(token.Signature, AuthInfoStatus.TokenNotGenerated);
                    break;
                case Interop.Sap.AuthenticationStatus.SAP_AUTHENTICATION_FAILURE_PEER_AGENT_NOT_SUPPORTED:
                    AuthInfo = new AuthInfo(token.Signature, AuthInfoStatus.PeerAgentNotSupported);
                    break;
                default:
                    // Unknown statuses fault the task but leave the source set. A later
                    // GetAuthentication then returns this same faulted task and sends no new
                    // request.
                    AuthInfoTaskSource?.SetException(new System.InvalidOperationException($"Authentication status failed, {status}"));
                    return;
            }
            AuthInfoTaskSource?.SetResult(AuthInfo);
            // Cleared only after a result is set, so the next GetAuthentication starts a fresh
            // native request.
            AuthInfoTaskSource = null;
        }
    }
}
