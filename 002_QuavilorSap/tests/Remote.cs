/*
 * Part 002's side of the simulated remote device: the system information file of the Tizen
 * stand-in, and the provider agent.
 */
using Quavilor.Sap;

static partial class Remote
{
    public const string Band = "Band 10:20:30:40:50:61 HelloBand vendor-b BLE 1.0 socket";
    public const string SupportKey = "http://developer.quavilor.com/tizen/feature/network.accessory_protocol";
    public static readonly string SystemInfo;

    static Remote()
    {
        SystemInfo = Path.Combine(Dir, "system-info.txt");
        Environment.SetEnvironmentVariable("TIZEN_SYSTEM_INFO", SystemInfo);
        System.IO.File.WriteAllText(SystemInfo, SupportKey + "=true\n");
    }

    public static Task<Agent> Provider(IncomingConnectionCallback onConnect = null, IncomingFileTransferCallback onFile = null, IncomingMessageCallback onMessage = null) =>
        Agent.GetAgent("/sample/hello", onConnect, onFile, onMessage);

    /// <summary>
    /// Lists the remote peers, searches, and returns the peers found by app name.
    /// </summary>
    public static async Task<Dictionary<string, Peer>> Find(Agent agent, params string[] peers)
    {
        List(peers);
        return (await agent.FindPeers().WaitAsync(TimeSpan.FromSeconds(10))).ToDictionary(p => p.ApplicationName);
    }
}
