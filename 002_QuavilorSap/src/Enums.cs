/*
 * Public enums of both parts (part 001 links this file). Values that are cast from native codes
 * follow stubs/sap/sap.h.
 */
namespace Quavilor.Sap
{
    /// <summary>
    /// Unknown comes first: a connection result other than success leaves it in place.
    /// </summary>
    public enum ConnectionStatus { Unknown, Connected, ConnectionClosed, ConnectionLost }

    public enum ChannelPriority { Low, Medium, High }

    public enum ChannelDataRate { Low, High }

    public enum FileTransferResult
    {
        Success, FailChannelIO, FailFileIO, Dropped, PeerUnresponsive, ConnectionLost, Cancelled, InsufficientStorage
    }

    public enum AuthInfoStatus { Success, TokenNotGenerated, PeerAgentNotSupported }

    public enum SapDeviceStatus { Detached, Attached }
}
