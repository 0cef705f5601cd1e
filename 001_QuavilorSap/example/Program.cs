/*
 * Runs every job of the library against a simulated remote device: the peers file below names
 * two remote apps, a watch that asks for a connection itself and a band without authentication.
 */
using System.Runtime.InteropServices;
using System.Text;
using Quavilor.Sap;

class Program
{
    /// <summary>
    /// The native C environment is changed through libc's setenv, because on Unix
    /// Environment.SetEnvironmentVariable updates only the managed copy.
    /// </summary>
    [DllImport("libc")]
    static extern int setenv(string name, string value, int overwrite);

    static void Set(string name, string value)
    {
        // An overwrite of 1 replaces any value already set, so a value left over from the shell
        // never wins.
        setenv(name, value, 1);
        // The managed copy is set as well, so .NET code that reads the variable sees the same
        // path.
        Environment.SetEnvironmentVariable(name, value);
    }

    /// <summary>
    /// Every variable is set before the first call into the library, so its settings are in place
    /// whenever it reads them; all files live under one fresh temporary folder.
    /// </summary>
    static async Task Main()
    {
        var dir = Directory.CreateTempSubdirectory("sap-example-").FullName;
        Set("SAP_REMOTE_DIR", Path.Combine(dir, "remote"));
        Set("TIZEN_SYSTEM_INFO", Path.Combine(dir, "system-info.txt"));
        Set("SAP_PEERS_FILE", Path.Combine(dir, "peers.txt"));
        File.WriteAllText(Path.Combine(dir, "system-info.txt"), "http://developer.quavilor.com/tizen/feature/network.accessory_protocol=true\n");
        // Each line gives device name, address, app name, vendor, transport, profile version and
        // comma-separated features, as job 4 prints them. Only the watch lists connect, and the
        // band lacks device-certificate, which is why job 5 finds no authentication for it.
        File.WriteAllText(Path.Combine(dir, "peers.txt"),
            "Watch 10:20:30:40:50:60 HelloWatch vendor-a BT 2.0 socket,message,device-certificate,file-transfer,connect\n" +
            "Band 10:20:30:40:50:61 HelloBand vendor-b BLE 1.0 socket,message\n");

        // 1. Service
        Service.TransportStatusChanged += (s, e) => Console.WriteLine($"Transport {e.TransportType}: {e.DeviceStatus}");
        Console.WriteLine($"Supported: {Service.IsSupported}, version {Service.Version}, profiles: {string.Join(", ", Service.Profiles)}");

        // 2. Agents; the incoming connection, file and message callbacks are jobs 6, 8 and 10.
        var offered = new TaskCompletionSource<IncomingFileTransfer>();
        // Passing a connection callback makes this agent a provider. Returning true accepts every
        // request, and TrySetResult keeps only the first offered file, ignoring any later one.
        var provider = await Agent.GetAgent("/sample/hello",
            connection => { Console.WriteLine($"Incoming connection from {connection.Peer.DeviceName}: accepted"); return true; },
            transfer => offered.TrySetResult(transfer),
            (agent, peer, data) => Console.WriteLine($"Message from {peer.ApplicationName}: {Encoding.UTF8.GetString(data)}"));
        // With no callbacks this agent is a consumer, so IsProvider is false.
        var consumer = await Agent.GetAgent("/sample/consumer");
        Console.WriteLine($"Agents: {provider.Name} provider={provider.IsProvider}, {consumer.Name} provider={consumer.IsProvider}");

        // 3. Peers: the search completes with the first peer, the others follow as status changes.
        var peers = new Dictionary<string, Peer>();
        // The handler is attached before the search, so it sees every peer. It keys peers by app
        // name, turning a null name into an empty key, and a later report for the same name
        // replaces the earlier one.
        provider.PeerStatusChanged += (s, e) =>
        {
            Console.WriteLine($"Peer {e.Peer.ApplicationName}: {e.Peer.Status}");
            peers[e.Peer.ApplicationName ?? ""] = e.Peer;
        };
        Console.WriteLine($"Found: {string.Join(", ", (await provider.FindPeers()).Select(p => p.DeviceName))}");
        // The indexer throws KeyNotFoundException if the search never reported that app.
        var watch = peers["HelloWatch"];
        var band = peers["HelloBand"];

        // 4. Peer details
        foreach (var peer in new[] { watch, band })
            Console.WriteLine($"{peer.DeviceName} {peer.DeviceAddress} {peer.ApplicationName} {peer.Vendor} {peer.Transport} v{peer.ProfileVersion} [{string.Join(",", peer.Features)}] {peer.Status}");

        // 5. Authentication
        foreach (var peer in new[] { watch, band })
        {
            // The band's line has no device-certificate feature, so its result carries a
            // not-supported status and no token.
            var auth = await peer.GetAuthentication();
            Console.WriteLine($"Authentication of {peer.DeviceName}: {auth.Status} {auth.Token}");
        }

        // 6. Message
        await band.SendMessage(Encoding.UTF8.GetBytes("hello band"));

        // 7. Connection (the watch's was opened by the watch itself in job 8)
        var connection = band.Connection;
        // The handlers are attached before Open so the Connected status change is not missed.
        // ReadyToSend is a plain delegate, so assigning it replaces any earlier one.
        connection.StatusChanged += (s, e) => Console.WriteLine($"Connection to {band.DeviceName}: {e.Reason}");
        connection.DataReceived += (s, e) => Console.WriteLine($"Received on channel {e.Channel.ID}: {Encoding.UTF8.GetString(e.Data)}");
        connection.ReadyToSend = (channel, space) => Console.WriteLine($"Channel {channel.ID} ready, {space} bytes free");
        await connection.Open();
        // Channels is keyed by the ushort ids of the profile's service channels, and the indexer
        // throws for an id the profile lacks.
        connection.Send(provider.Channels[104], Encoding.UTF8.GetBytes("plain data"));
        connection.SecureSend(provider.Channels[105], Encoding.UTF8.GetBytes("secure data"));
        // After Close, a further Send on this connection throws.
        connection.Close();

        // 8. Incoming connection: data flows on the connection the watch asked for
        watch.Connection.DataReceived += (s, e) => Console.WriteLine($"Watch echoed: {Encoding.UTF8.GetString(e.Data)}");
        // The watch's connection is already open because the provider accepted its request during
        // the search.
        watch.Connection.Send(provider.Channels[104], Encoding.UTF8.GetBytes("to the watch"));

        // 9. Outgoing file
        var file = Path.Combine(dir, "notes.txt");
        // Each "accessory data " is 15 ASCII characters, so 4000 of them make a file of 60000
        // bytes.
        File.WriteAllText(file, string.Concat(Enumerable.Repeat("accessory data ", 4000)));
        var outgoing = new OutgoingFileTransfer(watch, file);
        var sent = new TaskCompletionSource<FileTransferResult>();
        // The handlers are attached before Send so that no report is missed, and only the 100
        // percent report is printed.
        outgoing.Progress += (s, e) => { if (e.Progress == 100) Console.WriteLine("Sending: 100%"); };
        outgoing.Finished += (s, e) => sent.TrySetResult(e.Result);
        outgoing.Send();
        Console.WriteLine($"Sent: {await sent.Task}");

        // 10. Incoming file: the watch offers the file back; a missing folder is the harmless mistake.
        var incoming = await offered.Task;
        var received = new TaskCompletionSource<FileTransferResult>();
        incoming.Finished += (s, e) => received.TrySetResult(e.Result);
        try
        {
            // Receive throws for a folder that does not exist, and the same offer can still be
            // received afterwards.
            incoming.Receive(Path.Combine(dir, "missing"));
        }
        catch (Exception e)
        {
            Console.WriteLine($"Receive into a missing folder: {e.Message}");
        }
        var folder = Directory.CreateDirectory(Path.Combine(dir, "received")).FullName;
        incoming.Receive(folder);
        // The result is awaited first, so the file's existence is checked only once the transfer
        // has finished.
        Console.WriteLine($"Receive {incoming.FileName}: {await received.Task}, arrived: {File.Exists(Path.Combine(folder, incoming.FileName))}");

        // 3. A peer gone from the list
        File.WriteAllText(Path.Combine(dir, "peers.txt"), "Band 10:20:30:40:50:61 HelloBand vendor-b BLE 1.0 socket,message\n");
        // The search reads the shortened peers file, and watch and band are still the Peer objects
        // from the first search.
        await provider.FindPeers();
        Console.WriteLine($"After the watch left: watch {watch.Status}, band {band.Status}");
    }
}
