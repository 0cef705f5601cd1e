/*
 * One test a job, each through the library as a program uses it, against the simulated device.
 */
using System.Text;
using Quavilor.Sap;

public class JobTests
{
    [Fact]
    public async Task Service_reports_support_profiles_and_transport_changes()
    {
        // IsSupported depends on the support key in the file named by TIZEN_SYSTEM_INFO. RuleTests
        // shows that without that setting it throws SapException instead of returning false.
        Assert.True(Service.IsSupported);
        Assert.False(string.IsNullOrEmpty(Service.Version));
        Assert.Equal(new[] { "/sample/hello", "/sample/consumer" }, Service.Profiles);

        var changes = new List<SapDeviceStatus>();
        // Only USB events are kept, so the dongle's two changes are counted whatever other
        // transports report.
        EventHandler<Service.TransportStatusEventArgs> handler = (s, e) =>
        {
            if (e.TransportType == TransportTypes.Usb)
                changes.Add(e.DeviceStatus);
        };
        Service.TransportStatusChanged += handler;
        var agent = await Remote.Provider();
        // Listing the USB dongle attaches it. The search with no peers that follows removes it, so
        // the expected order is Attached and then Detached.
        var dongle = (await Remote.Find(agent, "Dongle 10:20:30:40:50:70 HelloDongle vendor-e USB 1.0 socket"))["HelloDongle"];
        await Remote.Find(agent);
        Service.TransportStatusChanged -= handler;
        Assert.Equal(new[] { SapDeviceStatus.Attached, SapDeviceStatus.Detached }, changes);
        // After its device detaches, the dongle peer that was found earlier drops to NotConnected.
        Assert.Equal(PeerStatus.NotConnected, dongle.Status);
    }

    [Fact]
    public async Task GetAgent_takes_the_role_from_the_profile_and_starts_again_after_a_failure()
    {
        var provider = await Remote.Provider();
        Assert.True(provider.IsProvider);
        Assert.Equal(("/sample/hello", "HelloAccessory", "2.0"), (provider.ProfileId, provider.Name, provider.ProfileVersion));
        Assert.Equal(TransportTypes.Bluetooth | TransportTypes.Tcp, provider.Transport);
        // The keys are sorted because the dictionary's own order is not what is being checked.
        Assert.Equal(new ushort[] { 104, 105 }, provider.Channels.Keys.Order());
        Assert.Equal(new[] { FeatureTypes.Message }, provider.Features);
        Assert.Same(provider, await Remote.Provider());
        // A profile id that is not among the profiles gives ArgumentException before any native
        // agent is made.
        await Assert.ThrowsAsync<ArgumentException>(() => Agent.GetAgent("/sample/unknown"));

        var consumer = await Agent.GetAgent("/sample/consumer");
        Assert.False(consumer.IsProvider);
        // Forgotten, the consumer's native agent still holds the profile in that role.
        Agent.s_Agents.Remove("/sample/consumer");
        await Assert.ThrowsAsync<InvalidOperationException>(() => Agent.GetAgent("/sample/consumer"));
        Assert.False(Agent.s_Agents.ContainsKey("/sample/consumer"));
        // Deinitializing the old native agent frees the profile. Its managed wrapper stays behind,
        // and any search through it now fails.
        Interop.Sap.AgentDeinitialize(consumer.Handle, null, IntPtr.Zero);
        // A search the native side refuses fails each time it is asked for.
        Assert.ThrowsAny<Exception>(() => { _ = consumer.FindPeers(); });
        // A second attempt throws again, so a failed search is not remembered as a finished
        // result.
        Assert.ThrowsAny<Exception>(() => { _ = consumer.FindPeers(); });
        // With the profile free, GetAgent builds and caches a new agent instead of returning the
        // old one.
        Assert.NotSame(consumer, await Agent.GetAgent("/sample/consumer"));
    }

    [Fact]
    public async Task FindPeers_gives_listed_peers_and_later_changes_as_events()
    {
        var agent = await Remote.Provider();
        var peers = await Remote.Find(agent, Remote.Watch, Remote.Band);
        Assert.Equal(new[] { "HelloBand", "HelloWatch" }, peers.Keys.Order());
        Assert.All(peers.Values, p => Assert.Equal(PeerStatus.Found, p.Status));

        var changed = new List<(Peer, bool)>();
        EventHandler<PeerStatusEventArgs> handler = (s, e) => changed.Add((e.Peer, e.Available));
        agent.PeerStatusChanged += handler;
        // Listing only the band drops the watch. The drop raises PeerStatusChanged with Available
        // false, and the watch's Status leaves Found.
        var found = await Remote.Find(agent, Remote.Band);
        agent.PeerStatusChanged -= handler;
        Assert.Equal(new[] { "HelloBand" }, found.Keys);
        Assert.Contains((peers["HelloWatch"], false), changed);
        Assert.NotEqual(PeerStatus.Found, peers["HelloWatch"].Status);

        // The watch comes back: one change, one event; a second search at once completes too.
        changed.Clear();
        agent.PeerStatusChanged += handler;
        // Adding the watch back must raise exactly one event. The band stays listed throughout and
        // raises none.
        await Remote.Find(agent, Remote.Band, Remote.Watch);
        agent.PeerStatusChanged -= handler;
        Assert.Equal(new[] { (peers["HelloWatch"], true) }, changed);
        // Two searches started together must both complete. WaitAsync throws TimeoutException if
        // either is still pending after ten seconds.
        await Task.WhenAll(agent.FindPeers(), agent.FindPeers()).WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task Peer_details_come_from_the_remote_device()
    {
        // Every expected value below comes from the Remote.Watch descriptor passed to Find.
        var watch = (await Remote.Find(await Remote.Provider(), Remote.Watch))["HelloWatch"];
        Assert.Equal(TransportTypes.Bluetooth, watch.Transport);
        Assert.Equal(("2.0", "HelloWatch", "Watch", "10:20:30:40:50:60", "vendor-a"),
            (watch.ProfileVersion, watch.ApplicationName, watch.DeviceName, watch.DeviceAddress, watch.Vendor));
        Assert.Equal(new[] { FeatureTypes.Socket, FeatureTypes.Message }, watch.Features);
        Assert.Equal(PeerStatus.Found, watch.Status);
    }

    [Fact]
    public async Task GetAuthentication_gives_a_token_or_not_supported()
    {
        var peers = await Remote.Find(await Remote.Provider(), Remote.Watch, Remote.Band);
        var auth = await peers["HelloWatch"].GetAuthentication();
        Assert.Equal(AuthInfoStatus.Success, auth.Status);
        // The token is 16 lowercase hex digits. Asking again gives the same token, so it stays
        // fixed for the peer.
        Assert.Matches("^[0-9a-f]{16}$", auth.Token);
        Assert.Equal(auth.Token, (await peers["HelloWatch"].GetAuthentication()).Token);

        var none = await peers["HelloBand"].GetAuthentication();
        // A peer that cannot give a token yields a result with PeerAgentNotSupported and a null
        // Token, not an exception.
        Assert.Equal(AuthInfoStatus.PeerAgentNotSupported, none.Status);
        Assert.Null(none.Token);

        // Its device gone, the band is refused each time it is asked.
        await Remote.Find(await Remote.Provider());
        Assert.Throws<SapException>(() => { _ = peers["HelloBand"].GetAuthentication(); });
        Assert.Throws<SapException>(() => { _ = peers["HelloBand"].GetAuthentication(); });
    }

    [Fact]
    public async Task SendMessage_is_delivered_and_its_echo_handed_to_onMessage()
    {
        // TrySetResult ignores any later echo, so a repeated delivery cannot fault the callback.
        var received = new TaskCompletionSource<(Peer, byte[])>();
        var agent = await Remote.Provider(onMessage: (p, d) => received.TrySetResult((p, d)));
        var watch = (await Remote.Find(agent, Remote.Watch))["HelloWatch"];
        await watch.SendMessage(Encoding.UTF8.GetBytes("hello"));
        var (from, data) = await received.Within();
        // The echo is credited to the same Peer object that was found, not to a new one.
        Assert.Same(watch, from);
        Assert.Equal("hello", Encoding.UTF8.GetString(data));

        // Its device gone, the watch takes no message.
        await Remote.Find(agent);
        // Unlike the synchronous refusals elsewhere, this failure arrives through the returned
        // task. WaitAsync keeps a task that never completes from hanging the test.
        await Assert.ThrowsAsync<SapException>(() => watch.SendMessage(data).WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task Connection_sends_on_profile_channels_and_closes()
    {
        var agent = await Remote.Provider();
        var connection = (await Remote.Find(agent, Remote.Band))["HelloBand"].Connection;
        var statuses = new List<ConnectionStatus>();
        var received = new List<(Channel, string)>();
        var ready = new List<(ushort, uint)>();
        connection.StatusChanged += (s, e) => statuses.Add(e.Reason);
        connection.DataReceived += (s, e) => received.Add((e.Channel, Encoding.UTF8.GetString(e.Data)));
        // ReadyToSend is a single delegate, not an event, so assigning it replaces any earlier
        // one.
        connection.ReadyToSend = (channel, space) => ready.Add((channel.ID, space));

        await connection.Open();
        Assert.Equal(ConnectionStatus.Connected, connection.Status);
        connection.Send(agent.Channels[104], Encoding.UTF8.GetBytes("plain"));
        connection.SecureSend(agent.Channels[105], Encoding.UTF8.GetBytes("secure"));
        connection.Close();

        // These lists are checked right after Close, so the echoes and ready calls must have run
        // during the Send calls.
        Assert.Equal(new[] { (agent.Channels[104], "plain"), (agent.Channels[105], "secure") }, received);
        // Each send reports its channel ID and 65536 bytes of space, one pair per channel in send
        // order.
        Assert.Equal(new (ushort, uint)[] { (104, 65536), (105, 65536) }, ready);
        Assert.Equal(ConnectionStatus.Connected, statuses.First());
        Assert.Equal(ConnectionStatus.ConnectionClosed, statuses.Last());
        // A closed connection rejects Send with ObjectDisposedException.
        Assert.Throws<ObjectDisposedException>(() => connection.Send(agent.Channels[104], new byte[] { 1 }));

        // Its device gone, the band is refused each time it is asked.
        await Remote.Find(agent);
        // Once the band is gone, Open throws before returning a task, and it does so again on the
        // second try.
        Assert.Throws<SapException>(() => { _ = connection.Open(); });
        Assert.Throws<SapException>(() => { _ = connection.Open(); });
    }

    [Fact]
    public async Task Incoming_connection_is_accepted_or_rejected_and_rejected_without_a_callback()
    {
        var asked = new List<string>();
        // The callback accepts only HelloPhone. Peers listed with the connect feature open a
        // connection as soon as they are found, so both peers are asked, in listing order.
        var agent = await Remote.Provider(c =>
        {
            asked.Add(c.Peer.ApplicationName);
            return c.Peer.ApplicationName == "HelloPhone";
        });
        var peers = await Remote.Find(agent,
            "Phone 10:20:30:40:50:62 HelloPhone vendor-c TCP 2.0 socket,connect",
            "Tablet 10:20:30:40:50:63 HelloTablet vendor-d TCP 2.0 socket,connect");
        Assert.Equal(new[] { "HelloPhone", "HelloTablet" }, asked);
        Assert.NotEqual(ConnectionStatus.Connected, peers["HelloTablet"].Connection.Status);

        var phone = peers["HelloPhone"].Connection;
        Assert.Equal(ConnectionStatus.Connected, phone.Status);
        var echoed = new List<byte[]>();
        phone.DataReceived += (s, e) => echoed.Add(e.Data);
        phone.Send(agent.Channels[104], new byte[] { 7 });
        // The echo of byte 7 has already arrived when Send returns.
        Assert.Equal(new[] { new byte[] { 7 } }, echoed);
        phone.Close();

        // Called again without onConnect, Provider gives an agent with no connection callback, so
        // the laptop's incoming connection is not accepted.
        agent = await Remote.Provider();
        var laptop = (await Remote.Find(agent, "Laptop 10:20:30:40:50:64 HelloLaptop vendor-f TCP 2.0 socket,connect"))["HelloLaptop"];
        Assert.NotEqual(ConnectionStatus.Connected, laptop.Connection.Status);
    }

    [Fact]
    public async Task OutgoingFileTransfer_sends_cancels_and_reports_a_missing_file()
    {
        var watch = (await Remote.Find(await Remote.Provider(), Remote.Watch))["HelloWatch"];
        var file = Remote.File("out.bin", 40000);
        var transfer = new OutgoingFileTransfer(watch, file);
        var progress = new List<ushort>();
        transfer.Progress += (s, e) => progress.Add(e.Progress);
        // Finish starts the transfer and waits for the result passed to Finished. The last
        // progress value is 100, meaning complete.
        Assert.Equal(FileTransferResult.Success, await Finish(transfer, transfer.Send));
        Assert.True(transfer.IsFinished);
        Assert.Equal(100, progress.Last());
        // A file sent to the watch ends up under Remote.Dir/remote with the same name.
        Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(Remote.Dir, "remote", "out.bin")));

        // 8 << 20 is 8,388,608 bytes. That is large enough for the Cancel issued right after Send
        // to arrive before the transfer ends.
        var big = new OutgoingFileTransfer(watch, Remote.File("big.bin", 8 << 20));
        Assert.Equal(FileTransferResult.Cancelled, await Finish(big, () => { big.Send(); big.Cancel(); }));

        var missing = new OutgoingFileTransfer(watch, Path.Combine(Remote.Dir, "missing.bin"));
        // A missing source file is reported as FailFileIO through Finished, not as an exception
        // from Send.
        Assert.Equal(FileTransferResult.FailFileIO, await Finish(missing, missing.Send));
    }

    [Fact]
    public async Task IncomingFileTransfer_is_received_into_a_folder_or_cancelled()
    {
        // Each offer enqueues its completion source before sending. The agent's onFile callback
        // then dequeues them in the same order and hands each one the IncomingFileTransfer that
        // the echoed file produces.
        var offers = new Queue<TaskCompletionSource<IncomingFileTransfer>>();
        var agent = await Remote.Provider(onFile: f => offers.Dequeue().TrySetResult(f));
        var watch = (await Remote.Find(agent, Remote.Watch))["HelloWatch"];

        async Task<IncomingFileTransfer> Offer(string file)
        {
            var offered = new TaskCompletionSource<IncomingFileTransfer>();
            offers.Enqueue(offered);
            var transfer = new OutgoingFileTransfer(watch, file);
            await Finish(transfer, transfer.Send);
            return await offered.Within();
        }

        var incoming = await Offer(Remote.File("in.bin", 30000));
        var folder = Directory.CreateDirectory(Path.Combine(Remote.Dir, "received")).FullName;
        Assert.Equal(FileTransferResult.Success, await Finish(incoming, () => incoming.Receive(folder)));
        // The received file keeps its offered FileName, and its bytes must match the copy under
        // Remote.Dir.
        Assert.Equal(File.ReadAllBytes(Path.Combine(Remote.Dir, "in.bin")), File.ReadAllBytes(Path.Combine(folder, incoming.FileName)));

        var rejected = await Offer(Remote.File("no.bin", 100));
        // Cancelling an offer without calling Receive finishes it as Cancelled.
        Assert.Equal(FileTransferResult.Cancelled, await Finish(rejected, rejected.Cancel));

        var lost = await Offer(Remote.File("lost.bin", 100));
        // Receiving into a folder that does not exist finishes as FailFileIO.
        Assert.Equal(FileTransferResult.FailFileIO, await Finish(lost, () => lost.Receive(Path.Combine(Remote.Dir, "missing", "lost.bin"))));
    }

    /// <summary>
    /// The handler is attached before start runs, so a Finished raised during start is not missed.
    /// TrySetResult ignores any second Finished.
    /// </summary>
    static Task<FileTransferResult> Finish(BaseFileTransfer transfer, Action start)
    {
        var done = new TaskCompletionSource<FileTransferResult>();
        transfer.Finished += (s, e) => done.TrySetResult(e.Result);
        start();
        return done.Within();
    }
}
