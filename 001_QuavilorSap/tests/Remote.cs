/*
 * Part 001's side of the simulated remote device: one provider agent whose callbacks each test
 * may point elsewhere.
 */
using Quavilor.Sap;

static partial class Remote
{
    public const string Band = "Band 10:20:30:40:50:61 HelloBand vendor-b BLE 1.0 socket,message";

    public static Func<IncomingConnection, bool> OnConnect = c => true;
    public static Action<IncomingFileTransfer> OnFile = f => { };
    public static Action<Peer, byte[]> OnMessage = (p, d) => { };

    public static Task<Agent> Provider() =>
        Agent.GetAgent("/sample/hello", c => OnConnect(c), f => OnFile(f), (a, p, d) => OnMessage(p, d));

    /// <summary>
    /// Lists the remote peers, searches, and returns every peer the search reported by app name.
    /// </summary>
    public static async Task<Dictionary<string, Peer>> Find(Agent agent, params string[] peers)
    {
        List(peers);
        var seen = new Dictionary<string, Peer>();
        EventHandler<PeerStatusEventArgs> handler = (s, e) => seen[e.Peer.ApplicationName ?? ""] = e.Peer;
        agent.PeerStatusChanged += handler;
        await agent.FindPeers();
        agent.PeerStatusChanged -= handler;
        return seen;
    }
}
