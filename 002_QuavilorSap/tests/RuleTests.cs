/*
 * The rules the jobs rest on: reading the profile file and its conversions, the connection
 * status that native codes give, peer status, and turning native codes into exceptions.
 */
using Quavilor.Sap;

/// <summary>
/// Each rule is tested through the library's own helpers. Only the last two tests also go through
/// an agent.
/// </summary>
public class RuleTests
{
    [Fact]
    public void Profile_file_gives_a_profile_with_its_text_converted()
    {
        var path = Path.Combine(Remote.Dir, "profiles.xml");
        File.WriteAllText(path, """
            <resources>
              <serviceProfile id="/other" role="consumer"><transport type="TRANSPORT_BT" /></serviceProfile><serviceProfile id="/p" name="P" role="provider" version="3.1">
                <transport type="TRANSPORT_WIFI" />
                <transport type="TRANSPORT_USB" />
                <transport type="TRANSPORT_NFC" />
                <serviceChannel id="1" dataRate="low" priority="low" reliability="enable" />
                <serviceChannel id="2" dataRate="fast" priority="medium" reliability="disable" />
                <serviceChannel id="3" priority="urgent" reliability="enable" />
                <feature type="message" />
                <feature type="socket" />
              </serviceProfile>
            </resources>
            """);
        // Profile ids come back in document order, whatever their role.
        Assert.Equal(new[] { "/other", "/p" }, ParseXMLHelper.GetProfilesNames(path));

        var profile = ParseXMLHelper.GetProfileInfo(path, "/p");
        Assert.Equal(("/p", "P", "provider", "3.1"), (profile.ID, profile.Name, profile.Role, profile.Version));
        // TRANSPORT_WIFI becomes Tcp, TRANSPORT_USB becomes Usb, and TRANSPORT_NFC becomes None.
        // Each entry stays in the list in file order.
        Assert.Equal(new[] { TransportTypes.Tcp, TransportTypes.Usb, TransportTypes.None }, profile.SupportedTransports);
        Assert.Equal(new[] { FeatureTypes.Message, FeatureTypes.Socket }, profile.SupportedFeatures);
        // dataRate "low" gives Low and "fast" gives High. Channel 3, which has no dataRate, also
        // gives Low.
        Assert.Equal(new[] { ChannelDataRate.Low, ChannelDataRate.High, ChannelDataRate.Low }, profile.ServiceChannels.Select(c => c.DataRate));
        // Priority "urgent" becomes High, and "medium" becomes Medium.
        Assert.Equal(new[] { ChannelPriority.Low, ChannelPriority.Medium, ChannelPriority.High }, profile.ServiceChannels.Select(c => c.Priority));

        // Profile ids are matched case-sensitively, so "/P" is not found and gives
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => ParseXMLHelper.GetProfileInfo(path, "/P"));
        Assert.Throws<FileNotFoundException>(() => ParseXMLHelper.GetProfileInfo(Path.Combine(Remote.Dir, "none.xml"), "/p"));
    }

    [Fact]
    public void Connection_status_follows_the_native_result_or_reason()
    {
        // An already existing connection counts as Connected.
        Assert.Equal(ConnectionStatus.Connected, new ConnectionStatusEventArgs(ServiceConnectionResult.SAP_CONNECTION_ALREADY_EXIST).Reason);
        Assert.Equal(ConnectionStatus.Unknown, new ConnectionStatusEventArgs(ServiceConnectionResult.SAP_CONNECTION_FAILURE_PEERAGENT_REJECTED).Reason);
        // The reason a connection ended picks the status: a peer that disconnects gives
        // ConnectionClosed, and a detached device gives ConnectionLost.
        Assert.Equal(ConnectionStatus.ConnectionClosed, new ConnectionStatusEventArgs(ServiceConnectionTerminatedReason.SAP_CONNECTION_TERMINATED_REASON_PEER_DISCONNECTED).Reason);
        Assert.Equal(ConnectionStatus.ConnectionLost, new ConnectionStatusEventArgs(ServiceConnectionTerminatedReason.SAP_CONNECTION_TERMINATED_REASON_DEVICE_DETACHED).Reason);
    }

    [Fact]
    public async Task Peer_status_follows_the_found_result()
    {
        var band = (await Remote.Find(await Remote.Provider(), Remote.Band))["HelloBand"];
        // Only the found result sets Status. The UNAVAILABLE agent status passed in all three
        // calls makes no difference.
        band.SetStatus(Interop.Sap.PeerAgentStatus.SAP_PEER_AGENT_STATUS_UNAVAILABLE, Interop.Sap.PeerAgentFoundResult.SAP_PEER_AGENT_FOUND_RESULT_TIMEDOUT);
        Assert.Equal(PeerStatus.TimedOut, band.Status);
        band.SetStatus(Interop.Sap.PeerAgentStatus.SAP_PEER_AGENT_STATUS_UNAVAILABLE, Interop.Sap.PeerAgentFoundResult.SAP_PEER_AGENT_FOUND_RESULT_FOUND);
        Assert.Equal(PeerStatus.Found, band.Status);
        // NO_MORE_PEER_AGENTS has no matching status. It throws ArgumentOutOfRangeException and
        // leaves the earlier Found in place.
        Assert.Throws<ArgumentOutOfRangeException>(() =>
            band.SetStatus(Interop.Sap.PeerAgentStatus.SAP_PEER_AGENT_STATUS_UNAVAILABLE, Interop.Sap.PeerAgentFoundResult.SAP_PEER_AGENT_FOUND_RESULT_NO_MORE_PEER_AGENTS));
        Assert.Equal(PeerStatus.Found, band.Status);
    }

    [Fact]
    public void Native_codes_become_their_exceptions()
    {
        // General results map to SapException, UnauthorizedAccessException and TimeoutException.
        // Socket results map to SapBufferFullException, ArgumentException and
        // ArgumentNullException.
        Assert.IsType<SapException>(ExceptionFactory.CreateException("t", Result.SAP_RESULT_FAILURE));
        Assert.IsType<UnauthorizedAccessException>(ExceptionFactory.CreateException("t", Result.SAP_RESULT_PERMISSION_DENIED));
        Assert.IsType<TimeoutException>(ExceptionFactory.CreateException("t", Result.SAP_RESULT_TIMEOUT));

        Assert.IsType<SapBufferFullException>(ExceptionFactory.CreateException("t", SocketResult.SAP_SOCKET_RESULT_BUFFER_FULL));
        Assert.IsType<ArgumentException>(ExceptionFactory.CreateException("t", SocketResult.SAP_SOCKET_RESULT_INVALID_ARGUMENTS));
        Assert.IsType<ArgumentNullException>(ExceptionFactory.CreateException("t", SocketResult.SAP_SOCKET_RESULT_INVALID_SERVICE_CONNECTION));

        // Message transfer codes get a fixed message text, checked here word for word.
        Assert.Equal("Message transfer peer app not alive error",
            ExceptionFactory.CreateException("t", Interop.Sap.MessageTransferStatus.SAP_CONNECTIONLESS_TRANSFER_PEER_APP_ERROR).Message);
    }

    [Fact]
    public async Task Support_needs_the_setting_and_sending_reports_native_refusals()
    {
        // With the variable cleared, the support key cannot be read. The variable is restored at
        // once so that the agent calls below, and later tests, see support.
        Environment.SetEnvironmentVariable("TIZEN_SYSTEM_INFO", null);
        Assert.Throws<SapException>(() => Service.IsSupported);
        Environment.SetEnvironmentVariable("TIZEN_SYSTEM_INFO", Remote.SystemInfo);

        var agent = await Remote.Provider();
        var band = (await Remote.Find(agent, Remote.Band))["HelloBand"];
        await band.Connection.Open();
        // 65537 bytes is one more than the 65536 bytes of space a channel reports, so Send throws
        // SapBufferFullException.
        Assert.Throws<SapBufferFullException>(() => band.Connection.Send(agent.Channels[104], new byte[65537]));
        band.Connection.Close();

        // Gone from the list, the band no longer takes messages.
        Remote.List();
        await Assert.ThrowsAsync<SapException>(() => band.SendMessage(new byte[] { 1 }));
    }
}
