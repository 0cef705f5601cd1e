/*
 * The simulated remote device the tests talk to: the peers file, the remote folder and the
 * system information file of the native and Tizen stand-ins, and one provider agent whose
 * callbacks each test may point elsewhere.
 */
using System.Runtime.InteropServices;
using Quavilor.Sap;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Remote
{
    public const string Watch = "Watch 10:20:30:40:50:60 HelloWatch vendor-a BT 2.0 socket,message,device-certificate,file-transfer";
    public const string Band = "Band 10:20:30:40:50:61 HelloBand vendor-b BLE 1.0 socket,message";
    public static readonly string Dir = Directory.CreateTempSubdirectory("sap-tests-").FullName;

    public static Func<IncomingConnection, bool> OnConnect = c => true;
    public static Action<IncomingFileTransfer> OnFile = f => { };
    public static Action<Peer, byte[]> OnMessage = (p, d) => { };

    [DllImport("libc")]
    static extern int setenv(string name, string value, int overwrite);

    static Remote()
    {
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        setenv("SAP_PEERS_FILE", Path.Combine(Dir, "peers.txt"), 1);
        setenv("SAP_REMOTE_DIR", Path.Combine(Dir, "remote"), 1);
    }

    public static Task<Agent> Provider() =>
        Agent.GetAgent("/sample/hello", c => OnConnect(c), f => OnFile(f), (a, p, d) => OnMessage(p, d));

    public static void List(params string[] peers) => System.IO.File.WriteAllLines(Path.Combine(Dir, "peers.txt"), peers);

    public static string File(string name, int size)
    {
        var path = Path.Combine(Dir, name);
        System.IO.File.WriteAllBytes(path, Enumerable.Range(0, size).Select(i => (byte) (i * 7)).ToArray());
        return path;
    }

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

    public static Task<T> Within<T>(this TaskCompletionSource<T> source) => source.Task.WaitAsync(TimeSpan.FromSeconds(10));
}
