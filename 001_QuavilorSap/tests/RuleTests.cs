/*
 * The rules the jobs rest on: reading the profile file, comparing profiles, and turning native
 * codes into exceptions.
 */
using Quavilor.Sap;

public class RuleTests
{
    /// <summary>
    /// The two profiles differ only in id and in the channel's priority. Their transports and
    /// features come in opposite orders, and the first has extra spaces in its feature list.
    /// </summary>
    const string Profiles = """
        <profiles>
          <profile_list name="A" role="provider" id="/a" version="1.0">
            <supported_transport_list><type>TRANSPORT_TYPE_BT</type><type>TRANSPORT_TYPE_USB</type></supported_transport_list>
            <supported_MSEAP_feature> DATA  AUTH_USER_CERTIFICATE </supported_MSEAP_feature>
            <service_channel_list>
              <service_channel id="7"><datarate>High</datarate><priority>Medium</priority><reliability>enable</reliability></service_channel>
            </service_channel_list>
          </profile_list>
          <profile_list name="A" role="provider" id="/b" version="1.0">
            <supported_transport_list><type>TRANSPORT_TYPE_USB</type><type>TRANSPORT_TYPE_BT</type></supported_transport_list>
            <supported_MSEAP_feature>AUTH_USER_CERTIFICATE DATA</supported_MSEAP_feature>
            <service_channel_list>
              <service_channel id="7"><datarate>High</datarate><priority>Low</priority><reliability>enable</reliability></service_channel>
            </service_channel_list>
          </profile_list>
        </profiles>
        """;

    [Fact]
    public void Profile_file_gives_each_profile_with_its_transports_features_and_channels()
    {
        var path = Path.Combine(Remote.Dir, "profiles.xml");
        File.WriteAllText(path, Profiles);
        // Ids come back in document order.
        Assert.Equal(new[] { "/a", "/b" }, ParseXMLHelper.GetProfilesNames(path));
        // Ids are matched case-sensitively, so "/A" finds nothing.
        Assert.Null(ParseXMLHelper.GetProfileInfo(path, "/A"));

        var a = ParseXMLHelper.GetProfileInfo(path, "/a");
        Assert.Equal(("A", "provider", "1.0"), (a.Name, a.Role, a.Version));
        Assert.Equal(new[] { TransportTypes.TRANSPORT_TYPE_BT, TransportTypes.TRANSPORT_TYPE_USB }, a.SupportedTransports);
        // Feature names are split on whitespace and take the FEATURE_ prefix, so " DATA
        // AUTH_USER_CERTIFICATE " gives FEATURE_DATA and FEATURE_AUTH_USER_CERTIFICATE.
        Assert.Equal(new[] { FeatureTypes.FEATURE_DATA, FeatureTypes.FEATURE_AUTH_USER_CERTIFICATE }, a.SupportedFeatures);
        var channel = Assert.Single(a.ServiceChannels);
        // The channel id stays the string "7", which Agent's constructor parses as a ushort.
        Assert.Equal(("7", ChannelDataRate.High, ChannelPriority.Medium, "enable"), (channel.ID, channel.DataRate, channel.Priority, channel.Reliability));
    }

    [Fact]
    public void Profiles_are_equal_by_value_with_features_and_transports_in_any_order()
    {
        var path = Path.Combine(Remote.Dir, "profiles.xml");
        File.WriteAllText(path, Profiles);
        var a = ParseXMLHelper.GetProfileInfo(path, "/a");
        // Two separate parses compare equal, so == compares by value.
        Assert.True(a == ParseXMLHelper.GetProfileInfo(path, "/a"));
        Assert.True(a.Equals(ParseXMLHelper.GetProfileInfo(path, "/a")));
        // Compared with an object that is not a profile, Equals returns false.
        Assert.False(a.Equals("/a"));

        // Same but for the id, then the same but for the channel's priority.
        var b = ParseXMLHelper.GetProfileInfo(path, "/b");
        Assert.True(a != b);
        b.ID = "/a";
        // With the id copied, the profiles still differ because the priority is Low against
        // Medium.
        Assert.True(a != b);
        b.ServiceChannels = a.ServiceChannels;
        // Once the channels are shared, the profiles are equal even with reversed transport and
        // feature orders.
        Assert.True(a == b);
    }

    [Fact]
    public void Native_codes_become_their_exceptions()
    {
        // Success does not throw.
        Result.SAP_RESULT_SUCCESS.Assert("call");
        var failed = Assert.ThrowsAny<Exception>(() => Result.SAP_RESULT_TIMEOUT.Assert("sap_call"));
        Assert.Contains("SAP_RESULT_TIMEOUT", failed.Message);
        // The message carries both the code's name and the name of the native call.
        Assert.Contains("sap_call", failed.Message);
        Assert.IsType<SapInvalidFileException>(ExceptionFactory.CreateException("t", Result.SAP_RESULT_INVALID_FILE));
        Assert.IsType<SapOutOfMemoryException>(ExceptionFactory.CreateException("t", Result.SAP_RESULT_NO_SPACE));
        Assert.IsType<SapRejectedException>(ExceptionFactory.CreateException("t", Result.SAP_RESULT_REJECTED));

        Assert.IsType<SapBufferFullException>(ExceptionFactory.CreateException("t", SocketResult.SAP_SOCKET_BUFFER_FULL));
        Assert.IsType<SapConnectionTerminatedException>(ExceptionFactory.CreateException("t", SocketResult.SAP_SOCKET_CONNECTION_TERMINATED));
        Assert.IsType<SapNoDataException>(ExceptionFactory.CreateException("t", SocketResult.SAP_SOCKET_CONTAINS_NO_DATA));

        Assert.IsType<SapPeerNotFoundException>(ExceptionFactory.CreateException("t", MessageTransferStatus.SAP_MESSAGE_TRANSFER_FAIL_NOT_FOUND));
        Assert.IsType<SapInvalidDataException>(ExceptionFactory.CreateException("t", MessageTransferStatus.SAP_MESSAGE_TRANSFER_FAIL_INVALID_DATA));

        // Running out of peer agents is not an error, while INTERNAL_ERROR throws exactly the base
        // SapException.
        Interop.Sap.PeerAgentFoundResult.SAP_PEER_AGENT_FOUND_RESULT_NO_MORE_PEER_AGENTS.Assert("find");
        Assert.Throws<SapException>(() => Interop.Sap.PeerAgentFoundResult.SAP_PEER_AGENT_FOUND_RESULT_INTERNAL_ERROR.Assert("find"));
    }

    [Fact]
    public async Task Sending_on_a_connection_reports_native_refusals_by_name()
    {
        var agent = await Remote.Provider();
        var connection = (await Remote.Find(agent, Remote.Band))["HelloBand"].Connection;
        await connection.Open();
        // 65537 bytes is one more than the 65536 free the channel reports, so the send is refused
        // as buffer full, and the message is exactly the code's name.
        Assert.Equal("SAP_SOCKET_BUFFER_FULL", Assert.ThrowsAny<Exception>(() => connection.Send(agent.Channels[104], new byte[65537])).Message);
        // An empty payload is refused as containing no data.
        Assert.Equal("SAP_SOCKET_CONTAINS_NO_DATA", Assert.ThrowsAny<Exception>(() => connection.SecureSend(agent.Channels[104], new byte[0])).Message);
        connection.Close();
    }
}
