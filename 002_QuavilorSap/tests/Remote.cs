/*
 * The simulated remote device the tests talk to: the peers file, the remote folder and the
 * system information file of the native and Tizen stand-ins.
 */
using System.Runtime.InteropServices;
using Quavilor.Sap;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Remote
{
    public const string Watch = "Watch 10:20:30:40:50:60 HelloWatch vendor-a BT 2.0 socket,message,device-certificate,file-transfer";
    public const string Band = "Band 10:20:30:40:50:61 HelloBand vendor-b BLE 1.0 socket";
    public const string SupportKey = "http://developer.quavilor.com/tizen/feature/network.accessory_protocol";
    public static readonly string Dir = Directory.CreateTempSubdirectory("sap-tests-").FullName;
    public static readonly string SystemInfo = Path.Combine(Dir, "system-info.txt");

    [DllImport("libc")]
    static extern int setenv(string name, string value, int overwrite);

    static Remote()
    {
        setenv("SAP_PEERS_FILE", Path.Combine(Dir, "peers.txt"), 1);
        setenv("SAP_REMOTE_DIR", Path.Combine(Dir, "remote"), 1);
        Environment.SetEnvironmentVariable("TIZEN_SYSTEM_INFO", SystemInfo);
        System.IO.File.WriteAllText(SystemInfo, SupportKey + "=true\n");
    }

    public static Task<Agent> Provider(IncomingConnectionCallback onConnect = null, IncomingFileTransferCallback onFile = null, IncomingMessageCallback onMessage = null) =>
        Agent.GetAgent("/sample/hello", onConnect, onFile, onMessage);

    public static void List(params string[] peers) => System.IO.File.WriteAllLines(Path.Combine(Dir, "peers.txt"), peers);

    public static string File(string name, int size)
    {
        var path = Path.Combine(Dir, name);
        System.IO.File.WriteAllBytes(path, Enumerable.Range(0, size).Select(i => (byte) (i * 7)).ToArray());
        return path;
    }

    /// <summary>
    /// Lists the remote peers, searches, and returns the peers found by app name.
    /// </summary>
    public static async Task<Dictionary<string, Peer>> Find(Agent agent, params string[] peers)
    {
        List(peers);
        return (await agent.FindPeers().WaitAsync(TimeSpan.FromSeconds(10))).ToDictionary(p => p.ApplicationName);
    }

    public static Task<T> Within<T>(this TaskCompletionSource<T> source) => source.Task.WaitAsync(TimeSpan.FromSeconds(10));
}
