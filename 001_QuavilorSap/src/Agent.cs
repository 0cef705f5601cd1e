/*
 * Keeps one native accessory agent per profile ID in a static cache and exposes it as an Agent
 * object. GetAgent creates and initializes the native agent and completes its task from the native
 * initialization callback. When the agent is a provider, it also registers data and
 * incoming-connection callbacks. FindPeers detaches every cached peer, asks the native library to
 * search, and completes its task with the cached peers that still pass their Available check.
 * Native callbacks find their TaskCompletionSource through a GCHandle passed as userData, and each
 * of these callbacks frees that handle as soon as it has read the target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using static Interop.Sap;

namespace Quavilor.Sap
{
    public partial class Agent
    {
        /// <summary>
        /// Cache of agents keyed by profile ID. GetAgent adds an entry before initialization
        /// finishes and removes it only when initialization fails. The dictionary is accessed
        /// without any lock.
        /// </summary>
        internal static readonly Dictionary<string, Agent> s_Agents = new Dictionary<string, Agent>();
        /// <summary>
        /// Native agent handle. Every native call made for this agent and every callback
        /// registration for it passes this value.
        /// </summary>
        internal readonly IntPtr Handle;
        /// <summary>
        /// Peers known to this agent. FindPeers, Transport and the incoming-connection handler read
        /// it, and Invalidate detaches its entries.
        /// </summary>
        internal readonly PeerCache Peers;

        public string ProfileId { get; }

        /// <summary>
        ///  True if it is a provider agent, false if it is a requester.
        /// </summary>
        public bool IsProvider { get; }

        /// <summary>
        /// Returns the transports supported by this agent.
        /// </summary>
        public TransportTypes Transport =>
            Peers.GetAvailablePeers().Select(p => p.Transport).Aggregate((TransportTypes) 0, (a, b) => a | b);

        /// <summary>
        /// The profile version of this agent.
        /// </summary>
        public string ProfileVersion { get; }

        public string Name { get; }

        /// <summary>
        /// Detaches all cached peers, starts a native search, and returns a task that the native
        /// peer-update callback completes. Example: if the search reports a result other than
        /// FOUND, the task yields an empty sequence; otherwise it yields a new list of the cached
        /// peers whose Available check passes.
        /// </summary>
        public Task<IEnumerable<Peer>> FindPeers()
        {
            // Zeroes the handle of every cached peer, across all transports, before the search
            // starts. A detached peer's handle stays zero until Peer.SetHandleAndCallbacks gives
            // it a non-zero one.
            Peers.Invalidate(TransportTypes.TRANSPORT_TYPE_ALL);
            TaskCompletionSource<IEnumerable<Peer>> taskSource = new TaskCompletionSource<IEnumerable<Peer>>();
            // A normal GCHandle keeps the TaskCompletionSource reachable and lets the native
            // callback recover it from userData. The callback frees it. The agent keeps the
            // delegate, which the native side calls for every update of the search.
            AgentFindPeerAgent(
                Handle,
                Keep<PeerAgentUpdatedCallback>(AgentFindPeersCallback),
                GCHandle.ToIntPtr(GCHandle.Alloc(taskSource))
            ).Assert("sap_agent_find_peer_agent");


            return taskSource.Task;

            void AgentFindPeersCallback(IntPtr peerAgent, PeerAgentStatus status, PeerAgentFoundResult foundResult, IntPtr userData)
            {
                // A search reports one update a peer. The first update completes the task and
                // frees the GCHandle; every update refreshes its cached peer and raises
                // PeerStatusChanged.
                void Complete(IEnumerable<Peer> peers)
                {
                    if (taskSource.TrySetResult(peers))
                        GCHandle.FromIntPtr(userData).Free();
                }

                foundResult.Assert("Agent::FindPeerAgent");

                // Any result other than FOUND ends the search with an empty sequence rather than
                // an exception.
                if (foundResult != PeerAgentFoundResult.SAP_PEER_AGENT_FOUND_RESULT_FOUND)
                {
                    Changed(Peers.GetPeerForId(Peer.GetPeerIdFromHandle(peerAgent)));
                    Complete(Enumerable.Empty<Peer>());
                    return;
                }

                // Only an AVAILABLE update attaches the handle to the cached peer of that ID.
                if (status == PeerAgentStatus.SAP_PEER_AGENT_STATUS_AVAILABLE)
                {
                    PeerAgentGetPeerAgentID(peerAgent, out var peerId).Assert("sap_peer_agent_get_peer_agent_id");
                    Changed(Peers.Attach(this, peerId, peerAgent));
                }

                // GetAvailablePeers builds a new list, so later changes to the cache do not alter
                // the sequence handed to the caller.
                Complete(Peers.GetAvailablePeers());

                void Changed(Peer peer)
                {
                    if (peer == null)
                        return;
                    peer.SetStatus(status, foundResult);
                    PeerStatusChanged?.Invoke(this, new PeerStatusEventArgs(peer));
                }
            }
        }

        /// <summary>
        /// List of channels of the profile.
        /// </summary>
        public IReadOnlyDictionary<ushort, Channel> Channels { get; }

        /// <summary>
        /// Gets the features of the profile.
        /// </summary>
        public IEnumerable<FeatureTypes> Features { get; }

        public IncomingConnectionCallback AcceptIncomingConnection { get; }

        internal partial class PeerCache
        {
            /// <summary>
            /// Linear search for the first non-null cached peer whose native handle equals the
            /// given one, returning null when none matches. Because Detach sets handles to
            /// zero, a zero argument matches the first detached peer.
            /// </summary>
            public Peer GetPeerForHandle(IntPtr handle)
            {
                foreach (var peer in Peers)
                {
                    if (peer == null)
                        continue;

                    if (peer.Handle != handle)
                        continue;

                    return peer;
                }

                return null;
            }

            /// <summary>
            /// Returns a new list of the non-null cached peers whose Available check passes. Each
            /// check makes several native calls on that peer's handle.
            /// </summary>
            internal List<Peer> GetAvailablePeers()
            {
                return Peers
                    .Where(i => i != null)
                    .Where(i => i.Available)
                    .ToList();
            }

            /// <summary>
            /// TRANSPORT_TYPE_ALL detaches every cached peer. Any other value detaches only the
            /// peers whose Transport, read from their native handle, equals it exactly.
            /// </summary>
            internal void Invalidate(TransportTypes transport)
            {
                foreach (var peer in Peers)
                {
                    if (peer == null)
                        continue;

                    if (transport != TransportTypes.TRANSPORT_TYPE_ALL && peer.Transport != transport)
                        continue;

                    peer.Detach();
                }
            }
        }

        public event EventHandler<PeerStatusEventArgs> PeerStatusChanged;

        /// <summary>
        /// Returns the cached agent for a profile, or creates, caches and initializes a native
        /// agent for it. The agent is initialized as a provider when onConnect is given and as a
        /// consumer otherwise. Example: a second call with the same profile returns the cached
        /// agent at once, without initializing again or using the new callbacks, even while the
        /// first initialization is still pending.
        /// </summary>
        public static Task<Agent> GetAgent(
            string profile,
            IncomingConnectionCallback onConnect = null,
            IncomingFileTransferCallback onFileTransfer = null,
            IncomingMessageCallback onMessage = null
        )
        {
            if (s_Agents.ContainsKey(profile))
                return Task.FromResult(s_Agents[profile]);

            if (Service.DeviceStatusChangedCallback == null)
                Service.RegisterDeviceStatusCallback();

            if (!s_Agents.ContainsKey(profile))
            {
                AgentCreate(out var handle).Assert("sap_agent_create");
                // The new agent is cached before initialization so that later calls for this
                // profile find it. A failed initialization removes it again.
                s_Agents[profile] = CreateAgent(handle);
            }

            var agent = s_Agents[profile];


            var taskSource = new TaskCompletionSource<Agent>();
            // A normal GCHandle keeps the TaskCompletionSource reachable until
            // AgentInitializedCallback frees it; the agent keeps the delegate itself.
            var userData = GCHandle.ToIntPtr(GCHandle.Alloc(taskSource));


            // The role follows onConnect: a non-null callback selects SAP_AGENT_ROLE_PROVIDER, and
            // null selects SAP_AGENT_ROLE_CONSUMER.
            AgentInitialize(
                agent.Handle,
                profile,
                onConnect != null
                    ? AgentRole.SAP_AGENT_ROLE_PROVIDER
                    : AgentRole.SAP_AGENT_ROLE_CONSUMER,
                agent.Keep<AgentInitializedCallback>(AgentInitializedCallback),
                userData
            ).Assert("sap_agent_initialize");

            return taskSource.Task;


            void AgentInitializedCallback(IntPtr agentPtr, AgentInitializedResult result, IntPtr data)
            {
                var handle = GCHandle.FromIntPtr(data);
                var source = (TaskCompletionSource<Agent>) handle.Target;
                handle.Free();

                // On failure the native agent is destroyed and its cache entry removed before the
                // task faults, so a later GetAgent for this profile starts from scratch. The
                // exception message is the result name, for example
                // SAP_AGENT_INITIALIZED_RESULT_DUPLICATED.
                if (result != AgentInitializedResult.SAP_AGENT_INITIALIZED_RESULT_SUCCESS)
                {
                    AgentDestroy(agent.Handle).Assert("sap_agent_destroy");
                    s_Agents.Remove(profile);
                    source.SetException(new Exception(result.ToString()));
                    return;
                }


                // The data-received and connection-request callbacks are registered only for
                // providers, and only after initialization has succeeded.
                if (agent.IsProvider)
                {
                    SetDataReceivedCB(
                        agent.Handle,
                        agent.Keep<DataReceivedCallback>(DataReceivedCallback),
                        agent.Handle);

                    AgentSetServiceConnectionRequestedCB(
                        agent.Handle,
                        agent.Keep<ServiceConnectionRequestedCallback>(HandleIncomingConnection),
                        IntPtr.Zero
                    ).Assert("AgentSetServiceConnectionRequestedCB");
                }

                if (onFileTransfer != null)
                    FileTransferSetIncomingFileCB(agent.Handle,
                        agent.Keep<FileTransferIncomingFileCallback>(HandleIncomingFile), IntPtr.Zero
                    ).Assert("sap_file_transfer_set_incoming_file_cb");

                source.SetResult(agent);
            }

            Agent CreateAgent(IntPtr agentHandle) => new Agent(agentHandle, ParseXMLHelper.GetProfileInfo(profile), onConnect);

            void HandleIncomingFile(IntPtr peerAgent, IntPtr fileTransaction, string filePath, IntPtr userData) =>
                onFileTransfer(new IncomingFileTransfer(agent.Peers.GetPeerForHandle(peerAgent), fileTransaction, filePath));

            // Called by the native side when a peer requests a connection. Failed requests and
            // requests from peers that are not cached are ignored, with neither accept nor reject
            // sent. Otherwise onConnect decides: true accepts and false rejects.
            void HandleIncomingConnection(IntPtr peerAgent, IntPtr socket, ServiceConnectionResult result, IntPtr userData)
            {
                if (result != ServiceConnectionResult.SAP_CONNECTION_SUCCESS)
                    return;
                PeerAgentGetPeerAgentID(peerAgent, out var peerId).Assert("sap_peer_agent_get_peer_agent_id");
                var p = agent.Peers.GetPeerForHandle(peerAgent);
                if (p == null)
                    return;
                if (onConnect(new IncomingConnection(p)))
                {
                    PeerAgentAcceptServiceConnection(peerAgent).Assert("AcceptServiceConnection");
                    p.Connection.Established(peerAgent, socket, result);
                }
                else
                    PeerAgentRejectServiceConnection(peerAgent).Assert("sap_peer_agent_reject_service_connection");
            }

            // Copies payloadLength bytes from the native buffer into a managed array, so onMessage
            // gets data independent of the native buffer.
            void DataReceivedCallback(IntPtr peerAgent, uint payloadLength, IntPtr buffer, IntPtr userData)
            {
                byte[] data = new byte[payloadLength];
                Marshal.Copy(buffer, data, 0, (int) payloadLength);
                onMessage?.Invoke(agent.Handle, agent.Peers.GetPeerForHandle(peerAgent), data);
            }
        }
    }
}
