/*
 * The simulated remote device both parts' tests talk to: the peers file and the remote folder of
 * the native stand-in. Each part's Remote.cs adds its agent and its search.
 */
using System.Runtime.InteropServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static partial class Remote
{
    public const string Watch = "Watch 10:20:30:40:50:60 HelloWatch vendor-a BT 2.0 socket,message,device-certificate,file-transfer";
    public static readonly string Dir = Prepare();

    [DllImport("libc")]
    static extern int setenv(string name, string value, int overwrite);

    static string Prepare()
    {
        var dir = Directory.CreateTempSubdirectory("sap-tests-").FullName;
        setenv("SAP_PEERS_FILE", Path.Combine(dir, "peers.txt"), 1);
        setenv("SAP_REMOTE_DIR", Path.Combine(dir, "remote"), 1);
        return dir;
    }

    public static void List(params string[] peers) => System.IO.File.WriteAllLines(Path.Combine(Dir, "peers.txt"), peers);

    public static string File(string name, int size)
    {
        var path = Path.Combine(Dir, name);
        System.IO.File.WriteAllBytes(path, Enumerable.Range(0, size).Select(i => (byte) (i * 7)).ToArray());
        return path;
    }

    public static Task<T> Within<T>(this TaskCompletionSource<T> source) => source.Task.WaitAsync(TimeSpan.FromSeconds(10));
}
