/*
 * One test a job, each through the library as a program uses it, against the simulated device.
 */
using System.Text;
using Quavilor.Sap;

/// <summary>
/// All tests share the peers file, the remote folder and the cached provider agent, which is why
/// test parallelization is switched off for the assembly.
/// </summary>
public class JobTests
{
    /// <summary>
    /// Both lines end in connect, so each peer asks the provider for a connection during the
    /// search.
    /// </summary>
    const string Phone = "Phone 10:20:30:40:50:62 HelloPhone vendor-c TCP 2.0 socket,connect";
    const string Tablet = "Tablet 10:20:30:40:50:63 HelloTablet vendor-d TCP 2.0 socket,connect";

    [Fact]
    public async Task Service_reports_support_profiles_and_transport_changes()
    {
        Assert.True(Service.IsSupported);
        Assert.False(string.IsNullOrEmpty(Service.Version));
        // The profiles come with the library, wherever the program runs.
        Directory.SetCurrentDirectory(Remote.Dir);
        Assert.Equal(new[] { "/sample/hello", "/sample/consumer" }, Service.Profiles);

        var changes = new List<SapDeviceStatus>();
        EventHandler<Service.TransportStatusEventArgs> handler = (s, e) =>
        {
            // Only USB changes are recorded, so reports from any other transport do not disturb
            // the expected list.
            if (e.TransportType == TransportTypes.TRANSPORT_TYPE_USB)
                changes.Add(e.DeviceStatus);
        };
        Service.TransportStatusChanged += handler;
        var agent = await Remote.Provider();
        // Listing the USB dongle should report Attached, and the empty search that follows should
        // report Detached.
        await Remote.Find(agent, "Dongle 10:20:30:40:50:70 HelloDongle vendor-e USB 1.0 socket");
        await Remote.Find(agent);
        // The event is static and would outlive the test, so the handler is detached here.
        Service.TransportStatusChanged -= handler;
        Assert.Equal(new[] { SapDeviceStatus.Attached, SapDeviceStatus.Detached }, changes);
    }

    [Fact]
    public async Task GetAgent_sets_up_provider_and_consumer_and_starts_again_after_a_failure()
    {
        var provider = await Remote.Provider();
        Assert.True(provider.IsProvider);
        Assert.Equal(("/sample/hello", "HelloAccessory", "2.0"), (provider.ProfileId, provider.Name, provider.ProfileVersion));
        // Order makes the check independent of the dictionary's key order.
        Assert.Equal(new ushort[] { 104, 105 }, provider.Channels.Keys.Order());
        // A second GetAgent for the same profile returns the cached agent.
        Assert.Same(provider, await Remote.Provider());

        var consumer = await Agent.GetAgent("/sample/consumer");
        Assert.False(consumer.IsProvider);
        // Forgotten, the consumer's native agent still holds the profile in that role.
        Agent.s_Agents.Remove("/sample/consumer");
        await Assert.ThrowsAnyAsync<Exception>(() => Agent.GetAgent("/sample/consumer"));
        Assert.False(Agent.s_Agents.ContainsKey("/sample/consumer"));
        // Only after the native agent is deinitialized does GetAgent build a new Agent object.
        Interop.Sap.AgentDeinitialize(consumer.Handle, null, IntPtr.Zero);
        Assert.NotSame(consumer, await Agent.GetAgent("/sample/consumer"));
    }

    [Fact]
    public async Task FindPeers_reports_listed_peers_and_leaves_out_a_gone_one()
    {
        var agent = await Remote.Provider();
        var peers = await Remote.Find(agent, Remote.Watch, Remote.Band);
        Assert.Equal(new[] { "HelloBand", "HelloWatch" }, peers.Keys.Order());
        Assert.All(peers.Values, p => Assert.Equal(PeerStatus.Found, p.Status));

        Remote.List(Remote.Band);
        var found = await agent.FindPeers();
        // The gone watch is left out, and the band is the same Peer returned by the first search.
        Assert.Equal(new[] { peers["HelloBand"] }, found);

        // With no peer found, the agent has no transport.
        await Remote.Find(agent);
        // An empty search leaves no transport flag set.
        Assert.Equal((TransportTypes) 0, agent.Transport);
    }

    [Fact]
    public async Task Peer_details_come_from_the_remote_device()
    {
        var watch = (await Remote.Find(await Remote.Provider(), Remote.Watch))["HelloWatch"];
        Assert.Equal(TransportTypes.TRANSPORT_TYPE_BT, watch.Transport);
        Assert.Equal(("2.0", "HelloWatch", "Watch", "10:20:30:40:50:60", "vendor-a"),
            (watch.ProfileVersion, watch.ApplicationName, watch.DeviceName, watch.DeviceAddress, watch.Vendor));
        // The watch lists message as well, but no FeatureTypes member matches it, so only three
        // features are reported.
        Assert.Equal(new[] { FeatureTypes.FEATURE_DATA, FeatureTypes.FEATURE_AUTH_DEVICE_CERTIFICATE, FeatureTypes.FEATURE_FILE_TRANSFER }, watch.Features);
        Assert.Equal(PeerStatus.Found, watch.Status);
    }

    [Fact]
    public async Task GetAuthentication_gives_a_token_or_not_supported()
    {
        var peers = await Remote.Find(await Remote.Provider(), Remote.Watch, Remote.Band);
        var auth = await peers["HelloWatch"].GetAuthentication();
        Assert.Equal(AuthInfoStatus.Success, auth.Status);
        // A successful token is 16 lowercase hexadecimal characters.
        Assert.Matches("^[0-9a-f]{16}$", auth.Token);

        var none = await peers["HelloBand"].GetAuthentication();
        Assert.Equal(AuthInfoStatus.PeerAgentNotSupported, none.Status);
        Assert.Null(none.Token);

        // Gone from the list, the band is refused at once.
        await Remote.Find(await Remote.Provider());
        // The discard turns the call into a statement, and ThrowsAny (not the async form) expects
        // the call to throw before any task is returned.
        Assert.ThrowsAny<Exception>(() => { _ = peers["HelloBand"].GetAuthentication(); });
    }

    [Fact]
    public async Task SendMessage_is_delivered_and_its_echo_handed_to_onMessage()
    {
        var received = new TaskCompletionSource<(Peer, byte[])>();
        // The provider's callbacks forward to Remote's static fields, so a test can redirect them
        // even when the agent was created earlier and is reused.
        Remote.OnMessage = (p, d) => received.TrySetResult((p, d));
        var agent = await Remote.Provider();
        var band = (await Remote.Find(agent, Remote.Band))["HelloBand"];
        await band.SendMessage(Encoding.UTF8.GetBytes("hello"));
        // Within fails after 10 seconds instead of waiting forever.
        var (from, data) = await received.Within();
        Assert.Same(band, from);
        Assert.Equal("hello", Encoding.UTF8.GetString(data));

        // Gone from the list, the band no longer takes messages.
        await Remote.Find(agent);
        // Once gone from the list, the band's send is expected to fault.
        await Assert.ThrowsAnyAsync<Exception>(() => band.SendMessage(new byte[] { 1 }));
    }

    [Fact]
    public async Task Connection_sends_on_profile_channels_and_closes()
    {
        var agent = await Remote.Provider();
        var connection = (await Remote.Find(agent, Remote.Band))["HelloBand"].Connection;
        var statuses = new List<ConnectionStatus>();
        var received = new List<string>();
        var ready = new List<(ushort, uint)>();
        connection.StatusChanged += (s, e) => statuses.Add(e.Reason);
        connection.DataReceived += (s, e) => received.Add($"{e.Channel.ID}:{Encoding.UTF8.GetString(e.Data)}");
        connection.ReadyToSend = (channel, space) => ready.Add((channel.ID, space));

        await connection.Open();
        connection.Send(agent.Channels[104], Encoding.UTF8.GetBytes("plain"));
        connection.SecureSend(agent.Channels[105], Encoding.UTF8.GetBytes("secure"));
        connection.Close();

        Assert.Equal(new[] { "104:plain", "105:secure" }, received);
        // The test expects one ready report per send, each with 65536 bytes free on its channel.
        Assert.Equal(new (ushort, uint)[] { (104, 65536), (105, 65536) }, ready);
        Assert.Equal(new[] { ConnectionStatus.Connected, ConnectionStatus.ConnectionClosed }, statuses);
        // Sending after Close must throw.
        Assert.ThrowsAny<Exception>(() => connection.Send(agent.Channels[104], new byte[] { 1 }));
    }

    [Fact]
    public async Task Incoming_connection_is_accepted_or_rejected_by_onConnect()
    {
        var asked = new List<string>();
        Remote.OnConnect = c =>
        {
            asked.Add(c.Peer.ApplicationName);
            return c.Peer.ApplicationName == "HelloPhone";
        };
        var agent = await Remote.Provider();
        var peers = await Remote.Find(agent, Phone, Tablet);
        // Both requests are asked in the order the peers file lists them, and only the phone is
        // accepted.
        Assert.Equal(new[] { "HelloPhone", "HelloTablet" }, asked);
        Assert.NotEqual(ConnectionStatus.Connected, peers["HelloTablet"].Connection.Status);

        var phone = peers["HelloPhone"].Connection;
        Assert.Equal(ConnectionStatus.Connected, phone.Status);
        var echoed = new List<byte[]>();
        phone.DataReceived += (s, e) => echoed.Add(e.Data);
        // The echo is checked right after Send with no wait, so the test expects it to arrive
        // before Send returns.
        phone.Send(agent.Channels[104], new byte[] { 7 });
        Assert.Equal(new[] { new byte[] { 7 } }, echoed);
        phone.Close();
    }

    [Fact]
    public async Task OutgoingFileTransfer_sends_cancels_and_checks_the_file()
    {
        var watch = (await Remote.Find(await Remote.Provider(), Remote.Watch))["HelloWatch"];
        // The file holds size bytes in the pattern (byte)(i * 7), here 40000 of them.
        var file = Remote.File("out.bin", 40000);
        var transfer = new OutgoingFileTransfer(watch, file);
        var progress = new List<ushort>();
        var done = new TaskCompletionSource<FileTransferResult>();
        transfer.Progress += (s, e) => progress.Add(e.Progress);
        transfer.Finished += (s, e) => done.TrySetResult(e.Result);
        transfer.Send();
        Assert.Equal(FileTransferResult.Success, await done.Within());
        Assert.Equal(100, progress.Last());
        // The remote side stores the file in its folder under the same name.
        Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(Remote.Dir, "remote", "out.bin")));

        // 8 << 20 is 8 MiB, large enough that Cancel right after Send arrives before the transfer
        // finishes.
        var big = new OutgoingFileTransfer(watch, Remote.File("big.bin", 8 << 20));
        var cancelled = new TaskCompletionSource<FileTransferResult>();
        big.Finished += (s, e) => cancelled.TrySetResult(e.Result);
        big.Send();
        big.Cancel();
        Assert.Equal(FileTransferResult.Cancelled, await cancelled.Within());

        // The lambda covers both construction and Send, so it passes whichever of them throws for
        // the missing file.
        Assert.ThrowsAny<Exception>(() => new OutgoingFileTransfer(watch, Path.Combine(Remote.Dir, "missing.bin")).Send());
    }

    [Fact]
    public async Task IncomingFileTransfer_is_received_into_a_folder_or_cancelled()
    {
        var watch = (await Remote.Find(await Remote.Provider(), Remote.Watch))["HelloWatch"];
        var incoming = await Offer(watch, Remote.File("in.bin", 30000));
        var done = new TaskCompletionSource<FileTransferResult>();
        incoming.Finished += (s, e) => done.TrySetResult(e.Result);
        // A missing folder throws, and the same offer is then received into a real folder.
        Assert.ThrowsAny<Exception>(() => incoming.Receive(Path.Combine(Remote.Dir, "missing")));
        var folder = Directory.CreateDirectory(Path.Combine(Remote.Dir, "received")).FullName;
        incoming.Receive(folder);
        Assert.Equal(FileTransferResult.Success, await done.Within());
        Assert.Equal(File.ReadAllBytes(Path.Combine(Remote.Dir, "in.bin")), File.ReadAllBytes(Path.Combine(folder, incoming.FileName)));

        var rejected = await Offer(watch, Remote.File("no.bin", 100));
        var cancelled = new TaskCompletionSource<FileTransferResult>();
        rejected.Finished += (s, e) => cancelled.TrySetResult(e.Result);
        // Cancelling an offer that was never received must still finish with Cancelled.
        rejected.Cancel();
        Assert.Equal(FileTransferResult.Cancelled, await cancelled.Within());
    }

    /// <summary>
    /// Sends a file to the peer, which offers it back.
    /// </summary>
    static async Task<IncomingFileTransfer> Offer(Peer peer, string file)
    {
        var offered = new TaskCompletionSource<IncomingFileTransfer>();
        // OnFile is set before sending so that the offer back is caught.
        Remote.OnFile = f => offered.TrySetResult(f);
        var transfer = new OutgoingFileTransfer(peer, file);
        transfer.Send();
        var incoming = await offered.Within();
        // KeepAlive keeps the outgoing transfer reachable until the offer has arrived.
        GC.KeepAlive(transfer);
        return incoming;
    }
}
