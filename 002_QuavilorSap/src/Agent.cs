using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Timers;
using Tizen;
using static Interop.Sap;

namespace Quavilor.Sap
{
    /// <summary>
    /// Decides on a connection a peer requests: true accepts and false rejects.
    /// </summary>
    public delegate bool IncomingConnectionCallback(Connection connection);

    public delegate void IncomingFileTransferCallback(IncomingFileTransfer transfer);

    public delegate void IncomingMessageCallback(Peer peer, byte[] data);

    /// <summary>
    /// Wraps one native SAP agent per profile ID; instances are created and reused only through
    /// GetAgent, which keeps them in s_Agents.
    /// </summary>
    public class Agent
    {
        private const string LOG_TAG = "Quavilor.Sap";

        internal readonly IntPtr Handle;
        /// <summary>
        /// Delegates passed to native code are held in fields so the garbage collector cannot
        /// collect them while the native side may still call back.
        /// </summary>
        private readonly Interop.Sap.AgentInitializedCallback InitializedCallback;
        private readonly Interop.Sap.PeerAgentUpdatedCallback PeerAgentUpdatedCallback;
        private readonly Interop.Sap.ServiceConnectionRequestedCallback ConnectionRequestedCallback;
        private readonly Interop.Sap.FileTransferIncomingFileCallback FileTransferCallback;
        private readonly Interop.Sap.DataReceivedCallback DataReceivedCallback;

        /// <summary>
        /// Caches <see cref="Peer"/> objects between devices so that the <see cref="Peer.Connection"/> instance can be properly reset.
        /// </summary>
        internal readonly PeerCache Peers;

        public string ProfileId { get; private set; }

        public bool IsProvider { get; private set; }

        public TransportTypes Transport { get; private set; }

        public string ProfileVersion { get; }

        public string Name { get; private set; }

        private readonly IReadOnlyDictionary<ushort, Channel> channels;

        private readonly IEnumerable<FeatureTypes> features;

        /// <summary>
        /// When not <c>null</c>, then it's a <see cref="TaskCompletionSource"/> for a <see cref="FindPeers"/> task in progress
        /// </summary>
        private TaskCompletionSource<IEnumerable<Peer>> ScanTaskSource;

        /// <summary>
        /// Contains agents per profile ID.
        /// </summary>
        internal static readonly Dictionary<string, Agent> s_Agents = new Dictionary<string, Agent>();

        /// <summary>
        /// Completed by OnInitialized, so every GetAgent caller for this profile awaits the same
        /// initialization outcome.
        /// </summary>
        private readonly TaskCompletionSource<Agent> InitializationTaskSource = new TaskCompletionSource<Agent>();

        internal Agent(ProfileInfo profileInfo)
        {
            ProfileId = profileInfo.ID;
            // Handle is assigned before any other native call; if creation fails the constructor
            // throws and no agent is registered.
            var result = Interop.Sap.AgentCreate(out Handle);
            if (result != Result.SAP_RESULT_SUCCESS)
            {
                throw ExceptionFactory.CreateException(LOG_TAG, result);
            }
            Peers = new PeerCache(this);

            // Callbacks must be stored before AgentInitialize, because the native layer may invoke
            // OnInitialized as soon as it is given the delegate.
            InitializedCallback = OnInitialized;
            ConnectionRequestedCallback = OnIncomingConnection;
            FileTransferCallback = OnIncomingFileTransfer;
            DataReceivedCallback = OnDataReceived;
            PeerAgentUpdatedCallback = OnPeerUpdated;

            // Role matching ignores case, so "Provider" gives a provider role, and IsProvider
            // below follows that role.
            AgentRole role = profileInfo.Role.ToLower() == "provider" ? AgentRole.SAP_AGENT_ROLE_PROVIDER : AgentRole.SAP_AGENT_ROLE_CONSUMER;
            Log.Debug(LOG_TAG, $"AgentInitialize role={role}");
            result = Interop.Sap.AgentInitialize(Handle, ProfileId, role, InitializedCallback, IntPtr.Zero);
            if (result != Result.SAP_RESULT_SUCCESS)
            {
                throw ExceptionFactory.CreateException(LOG_TAG, result);
            }

            // Aggregate throws on an empty sequence, so a profile must list at least one
            // transport.
            Transport = profileInfo.SupportedTransports.Aggregate((a, b) => a | b);
            // ToDictionary throws if two channels share an ID, and ushort.Parse in Channel throws
            // on a non-numeric or out-of-range ID.
            channels = profileInfo.ServiceChannels.Select(channelInfo => new Channel(channelInfo)).ToDictionary(ch => ch.ID, ch => ch);
            features = profileInfo.SupportedFeatures;

            IsProvider = role == AgentRole.SAP_AGENT_ROLE_PROVIDER;
            Name = profileInfo.Name;
            ProfileVersion = profileInfo.Version;
        }

        /// <summary>
        /// Deinitialization is asynchronous; the handle is destroyed only inside the completion
        /// callback that the native layer invokes.
        /// </summary>
        ~Agent()
        {
            var deinitResult = Interop.Sap.AgentDeinitialize(Handle, (h, r, d) =>
            {
                var destroyResult = Interop.Sap.AgentDestroy(h);
                if (destroyResult != Result.SAP_RESULT_SUCCESS)
                {
                    Log.Warn(LOG_TAG, $"agentDestroyResult= {destroyResult}");
                }
            }, IntPtr.Zero);
            if (deinitResult != Result.SAP_RESULT_SUCCESS)
            {
                Log.Warn(LOG_TAG, $"agentDeinitResult= {deinitResult}");
            }
        }

        private void OnInitialized(IntPtr agent, AgentInitializedResult result, IntPtr userData)
        {
            Log.Debug(LOG_TAG, $"Agent Initialized profile={ProfileId} result={result}");
            if (result == AgentInitializedResult.SAP_AGENT_INITIALIZED_RESULT_SUCCESS)
            {
                // Connection, file and data callbacks are registered only after a successful
                // initialization, so nothing arrives on a half-initialized agent.
                Interop.Sap.AgentSetServiceConnectionRequestedCB(Handle, ConnectionRequestedCallback, IntPtr.Zero);
                Interop.Sap.FileTransferSetIncomingFileCB(Handle, FileTransferCallback, IntPtr.Zero);
                Interop.Sap.SetDataReceivedCB(Handle, DataReceivedCallback, IntPtr.Zero);
                InitializationTaskSource.SetResult(this);
            }
            else
            {
                Log.Error(LOG_TAG, $"Agent initialization failed: {result}");
                InitializationTaskSource.SetException(new InvalidOperationException($"Agent initialization failed: {result}"));
                // Removing the failed agent lets the next GetAgent call for this profile create a
                // fresh one instead of returning the faulted task.
                s_Agents.Remove(ProfileId);
            }
        }

        /// <summary>
        /// Called whenever the Peer Agent sends a service connection request.
        /// </summary>
        /// <param name="peerAgent">The Peer Agent object for which the service connection is requested.</param>
        /// <param name="socketHandle">The Socket handle</param>
        /// <param name="result">The result code of the service connection</param>
        /// <param name="userData">The user data passed from the foreach function</param>
        /// <remarks>The <paramref name="result"/> of the service notification will be received by the caller application through this callback.
        /// Caller application can accept or reject the service notification based on this <paramref name="result"/>.</remarks>
        private void OnIncomingConnection(IntPtr peerAgent, IntPtr socketHandle, ServiceConnectionResult result, IntPtr userData)
        {
            // Without an application callback, every incoming connection is rejected.
            if (AcceptIncomingConnection == null)
            {
                Log.Warn(LOG_TAG, $"AcceptIncomingConnection is null. Rejecting incoming connection for {ProfileId}.");
                var rejectResult = Interop.Sap.PeerAgentRejectServiceConnection(peerAgent);
                if (rejectResult != Result.SAP_RESULT_SUCCESS)
                {
                    Log.Warn(LOG_TAG, $"rejectResult= {rejectResult}");
                }
                return;
            }
            var connection = Peers.GetPeerForHandle(peerAgent).Connection;
            // The handle and socket are attached before the application decides, so the callback
            // receives a usable connection object.
            connection.SetHandleAndCallbacks(peerAgent, socketHandle);
            if (AcceptIncomingConnection(connection))
            {
                var acceptResult = Interop.Sap.PeerAgentAcceptServiceConnection(peerAgent);
                // Status becomes Connected only when the native accept call succeeds; a failure
                // is only logged.
                if (acceptResult != Result.SAP_RESULT_SUCCESS)
                {
                    Log.Warn(LOG_TAG, $"acceptResult= {acceptResult}");
                }
                else
                {
                    connection.Status = ConnectionStatus.Connected;
                }
            }
            else
            {
                var rejectResult = Interop.Sap.PeerAgentRejectServiceConnection(peerAgent);
                if (rejectResult != Result.SAP_RESULT_SUCCESS)
                {
                    Log.Warn(LOG_TAG, $"rejectResult= {rejectResult}");
                }
            }
        }

        /// <summary>
        /// Called whenever the Peer Agent sends a file transfer request.
        /// </summary>
        /// <param name="peerAgent">The peer agent which sends the request</param>
        /// <param name="fileTransferHandle">The file transaction handler</param>
        /// <param name="filePath">The file path</param>
        /// <param name="userData">The user data passed from the foreach function</param>
        /// <remarks>The information received in filePath should be used to accept the incoming file. File transfer reception is based on notification. The notification is received by the caller application when the peer agent initiates a file transfer request.</remarks>
        private void OnIncomingFileTransfer(IntPtr peerAgent, IntPtr fileTransferHandle, string filePath, IntPtr userData)
        {
            Log.Debug(LOG_TAG, $"peer={peerAgent} fileTransferHandle={fileTransferHandle} filePath={filePath}");
            var incomingFile = new IncomingFileTransfer(Peers.GetPeerForHandle(peerAgent), fileTransferHandle, filePath);
            IncomingFileTransfer?.Invoke(incomingFile);
        }

        /// <summary>
        /// Called whenever the Peer Agent sends a data is received
        /// </summary>
        /// <param name="peerAgent">The Peer Agent object from which the data is received</param>
        /// <param name="payloadLength">The size of the payload data</param>
        /// <param name="buffer">The buffer object to receive the data</param>
        /// <param name="userData">The user data passed from the foreach function</param>
        /// <remarks>The message received is contained within payload object with length payloadLength</remarks>
        private void OnDataReceived(IntPtr peerAgent, uint payloadLength, IntPtr buffer, IntPtr userData)
        {
            Log.Debug(LOG_TAG, $"peerAgent={peerAgent} len={payloadLength}");
            // Copies the native buffer into managed memory so handlers can keep the bytes after
            // this callback returns. A length above int.MaxValue would wrap when cast.
            var bytes = new byte[payloadLength];
            Marshal.Copy(buffer, bytes, 0, (int)payloadLength);
            HandleIncomingMessage?.Invoke(Peers.GetPeerForHandle(peerAgent), bytes);
        }

        /// <summary>
        /// Called whenever the Peer Agent status gets changed.
        /// </summary>
        /// <param name="peerAgent">The Peer Agent object for which the status gets changed.</param>
        /// <param name="status">Changed status of the Peer Agent</param>
        /// <param name="foundResult">The result code of the asynchronous updation of the Peer Agent</param>
        /// <param name="userData">The user data passed from the foreach function</param>
        /// <remarks>The <paramref name="status"/> of the <paramref name="peerAgent"/> whether available or unavailable will be intimated to the caller application by this API.</remarks>
        private void OnPeerUpdated(IntPtr peerAgent, PeerAgentStatus status, PeerAgentFoundResult foundResult, IntPtr userData)
        {
            Log.Debug(LOG_TAG, $"peer={peerAgent} status={status} result={foundResult} {(ScanTaskSource == null ? "after" : "during")} scan");
            // A non-null ScanTaskSource means a FindPeers call is pending, so updates complete
            // that task instead of raising events directly.
            if (ScanTaskSource != null)
            {
                ProcessPeerUpdatedDuringScan(peerAgent, status, foundResult);
            }
            else
            {
                ProcessPeerUpdatedAfterScan(peerAgent, status, foundResult);
            }
        }

        private void ProcessPeerUpdatedDuringScan(IntPtr peerAgent, PeerAgentStatus status, PeerAgentFoundResult foundResult)
        {
            Log.Debug(LOG_TAG, $"peer={peerAgent} status={status} result={foundResult}");

            if (status == PeerAgentStatus.SAP_PEER_AGENT_STATUS_AVAILABLE)
            {
                if (foundResult == PeerAgentFoundResult.SAP_PEER_AGENT_FOUND_RESULT_SUCCESS)
                {
                    Peers.GetPeerForHandle(peerAgent).SetStatus(status, foundResult);
                    // Debounce: the first available peer of a scan starts a 70 ms timer of that
                    // scan's own, and the scan completes with the peers found when it fires; the
                    // later updates are handled as after the scan.
                    var scanTaskSource = ScanTaskSource;
                    var scanResultDelayTimer = new Timer(70f);
                    scanResultDelayTimer.Elapsed += (timer, e) =>
                    {
                        scanResultDelayTimer.Dispose();
                        // TrySetResult leaves a scan already completed by a terminal update as
                        // it is.
                        scanTaskSource.TrySetResult(Peers.GetAvailablePeers());
                    };
                    scanResultDelayTimer.Start();
                }
                else
                {
                    ScanTaskSource.SetException(new NotImplementedException("Not supported peer status"));
                }
            }
            else if (foundResult == PeerAgentFoundResult.SAP_PEER_AGENT_FOUND_RESULT_DEVICE_NOT_CONNECTED || foundResult == PeerAgentFoundResult.SAP_PEER_AGENT_FOUND_RESULT_NO_MORE_PEER_AGENTS || foundResult == PeerAgentFoundResult.SAP_PEER_AGENT_FOUND_RESULT_CONNECTION_LOST)
            {
                // These results end the scan: the peers found so far are returned and the peer's
                // change is also handled as a normal status update.
                ScanTaskSource.SetResult(Peers.GetAvailablePeers());
                ProcessPeerUpdatedAfterScan(peerAgent, status, foundResult);
            }
            else if (foundResult == PeerAgentFoundResult.SAP_PEER_AGENT_FOUND_RESULT_INTERNAL_ERROR)
            {
                ScanTaskSource?.SetException(new Exception($"{nameof(FindPeers)}() method failure"));
            }
            // Cleared after every update, so a later available-peer update no longer counts as
            // part of this scan, while a running timer still completes the task it captured.
            ScanTaskSource = null;
        }

        private void ProcessPeerUpdatedAfterScan(IntPtr peerAgent, PeerAgentStatus status, PeerAgentFoundResult foundResult)
        {
            // https://learn.microsoft.com/en-us/dotnet/csharp/event-pattern
            var peer = Peers.GetPeerForHandle(peerAgent);
            // GetPeerForHandle returns null only for a zero handle.
            if (peer != null)
            {
                // Raises PeerStatusChanged when the status changes.
                SetPeerStatus(peer, status, foundResult);
            }
        }

        /// <summary>
        /// Event fired after peer agent status changes after agent started finding process
        /// </summary>
        public event EventHandler<PeerStatusEventArgs> PeerStatusChanged;


        /// <summary>
        /// Searches Peer Agents of the Peer Agent whose status is available.
        /// </summary>
        /// <returns>After all Peer Agents are searched or the operation times out, a list of Peer Agents whose status is available is returned. If the operation is unsuccessful, an exception is thrown.</returns>
        /// <exception cref="SapException">The request failed.</exception>
        /// <remarks>The found Peer Agent will be notified by the <see cref="OnPeerUpdated"/> callback function.</remarks>
        public Task<IEnumerable<Peer>> FindPeers()
        {
            Log.Debug(LOG_TAG, $"FindPeers() Handle={Handle}");
            if (Handle == IntPtr.Zero)
            {
                throw new SapException("This Agent instance is not ready yet.");
            }
            // workaround: if scan task is already in progress, return it instead of calling peer updated API again
            if (ScanTaskSource != null)
            {
                return ScanTaskSource.Task;
            }

            var scanTaskSource = ScanTaskSource = new TaskCompletionSource<IEnumerable<Peer>>();
            Log.Debug(LOG_TAG, $"calling AgentFindPeerAgent()");
            var result = Interop.Sap.AgentFindPeerAgent(Handle, PeerAgentUpdatedCallback, IntPtr.Zero);
            // On failure no update follows, so ScanTaskSource is cleared and a later FindPeers
            // searches again.
            if (result != Result.SAP_RESULT_SUCCESS)
            {
                ScanTaskSource = null;
                throw ExceptionFactory.CreateException(LOG_TAG, result);
            }

            return scanTaskSource.Task;
        }

        public IReadOnlyDictionary<ushort, Channel> Channels => channels;

        public IEnumerable<FeatureTypes> Features => features;


        /// <summary>
        /// The application-specified callback for incoming connections.
        /// </summary>
        public IncomingConnectionCallback AcceptIncomingConnection { get; private set; }

        private IncomingFileTransferCallback IncomingFileTransfer { get; set; }

        private IncomingMessageCallback HandleIncomingMessage { get; set; }

        /// <summary>
        /// Starts the Service Agent
        /// </summary>
        /// <param name="profile">The profile to start</param>
        /// <param name="onConnect">Optionally sets the callback to invoke when a peer initiates a connection.
        /// If this is set to <c>null</c>, service connections will be rejected.</param>
        public static Task<Agent> GetAgent(string profile, IncomingConnectionCallback onConnect = null, IncomingFileTransferCallback onFileTransfer = null, IncomingMessageCallback onMessage = null)
        {
            Log.Debug(LOG_TAG, $"GetAgent() profile={profile}");
            if (string.IsNullOrEmpty(profile))
            {
                throw new ArgumentException($"The profile ID must be specified", nameof(profile));
            }
            var profileInfo = ParseXMLHelper.GetProfileInfo(profile);

            // Device status callback registration is global and done once, on the first GetAgent
            // call.
            if (Service.DeviceStatusChangedCallback == null)
            {
                Service.RegisterDeviceStatusCallback();
            }

            if (!s_Agents.TryGetValue(profile, out var agent))
            {
                agent = new Agent(profileInfo);
                // An initialization that already failed has left nothing to reuse.
                if (!agent.InitializationTaskSource.Task.IsFaulted)
                    s_Agents.Add(profile, agent);
            }
            else
            {
                Log.Debug(LOG_TAG, $"Reusing agent for profile " + profile);
            }

            // Callbacks are replaced on every call, so the most recent GetAgent caller for a
            // profile owns the handlers.
            agent.AcceptIncomingConnection = onConnect;
            agent.IncomingFileTransfer = onFileTransfer;
            agent.HandleIncomingMessage = onMessage;
            return agent.InitializationTaskSource.Task;
        }

        /// <summary>
        /// Peers are keyed by peer agent ID plus device address, so a new native handle for the
        /// same peer maps to the same Peer object.
        /// </summary>
        internal class PeerCache
        {
            private readonly Agent Agent;
            private readonly Dictionary<Tuple<uint, string>, Peer> Storage;

            public PeerCache(Agent agent)
            {
                Agent = agent;
                Storage = new Dictionary<Tuple<uint, string>, Peer>();
            }

            public Peer GetPeerForHandle(IntPtr handle)
            {
                if (handle == IntPtr.Zero)
                {
                    return null;
                }

                Result result;

                result = Interop.Sap.PeerAgentGetPeerAgentID(handle, out var id);
                if (result != Result.SAP_RESULT_SUCCESS)
                {
                    throw new SapException($"{nameof(Interop.Sap.PeerAgentGetPeerAgentID)}() failed {result}");
                }

                result = Interop.Sap.PeerAgentGetDeviceAddress(handle, out var device);
                if (result != Result.SAP_RESULT_SUCCESS)
                {
                    throw new SapException($"{nameof(Interop.Sap.PeerAgentGetDeviceAddress)}() failed {result}");
                }

                // GetAvailablePeers and Invalidate take the same lock while they enumerate
                // Storage.
                lock (Storage)
                {
                    var key = Tuple.Create(id, device);
                    if (!Storage.TryGetValue(key, out var peer))
                    {
                        Storage[key] = peer = new Peer(Agent, handle);
                    }
                    else
                    {
                        Log.Debug(LOG_TAG, $"Reusing Peer id={id} device={device}");
                        // The native layer may hand out a different handle for a known peer; the
                        // cached Peer is rebound to the newest handle.
                        if (peer.Handle != handle)
                        {
                            Log.Warn(LOG_TAG, $"The peer handle needs updating {peer.Handle} -> {handle}");
                            peer.SetHandleAndCallbacks(handle);
                        }
                    }
                    return peer;
                }
            }

            internal List<Peer> GetAvailablePeers()
            {
                List<Peer> availables = new List<Peer>();
                lock (Storage)
                {
                    foreach (var peer in this.Storage.Values)
                    {
                        if (peer.Available)
                        {
                            availables.Add(peer);
                        }
                    }
                }
                return availables;
            }

            /// <summary>
            /// Marks every peer on a matching transport (bitwise overlap) as detached and
            /// unavailable, raising events for those whose status changed.
            /// </summary>
            internal void Invalidate(TransportTypes transport)
            {
                lock (Storage)
                {
                    foreach (var peer in this.Storage.Values)
                    {
                        if ((peer.Transport & transport) != 0)
                        {
                            peer.Detach();
                            this.Agent.SetPeerStatus(peer, PeerAgentStatus.SAP_PEER_AGENT_STATUS_UNAVAILABLE, PeerAgentFoundResult.SAP_PEER_AGENT_FOUND_RESULT_DEVICE_NOT_CONNECTED);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Raises PeerStatusChanged only when the status actually changes.
        /// </summary>
        private void SetPeerStatus(Peer peer, PeerAgentStatus status, PeerAgentFoundResult foundResult)
        {
            var oldStatus = peer.Status;
            peer.SetStatus(status, foundResult);
            if (oldStatus != peer.Status)
            {
                PeerStatusChanged?.Invoke(this, new PeerStatusEventArgs(peer));
            }
        }
    }
}
