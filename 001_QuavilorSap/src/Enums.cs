/*
 * Codes and flags with the member names this part's files use. Values that cross the native
 * boundary or are cast by number follow stubs/sap/sap.h.
 */
using System;

namespace Quavilor.Sap
{
    /// <summary>
    /// ExceptionFactory turns BUFFER_FULL, CONNECTION_TERMINATED and CONTAINS_NO_DATA into their
    /// own exception types.
    /// </summary>
    internal enum SocketResult
    {
        SAP_SOCKET_NO_ERROR = 0,
        SAP_SOCKET_INVALID_PARAMETER = 1,
        SAP_SOCKET_CONNECTION_TERMINATED = 2,
        SAP_SOCKET_PERMISSION_DENIED = 4,
        SAP_SOCKET_BUFFER_FULL = 5,
        SAP_SOCKET_CHANNEL_ID_NOT_EXIST = 7,
        SAP_SOCKET_CONTAINS_NO_DATA = 8,
        SAP_SOCKET_OPERATION_BUSY = 9
    }

    internal enum MessageTransferStatus
    {
        SAP_MESSAGE_TRANSFER_SUCCESS = 0,
        SAP_MESSAGE_TRANSFER_FAIL_NOT_FOUND = 3,
        SAP_MESSAGE_TRANSFER_FAIL_INVALID_DATA = 5
    }

    /// <summary>
    /// The values are single bits, so they combine; ALL is 1|2|4|8 = 15, and 0 means no transport
    /// at all.
    /// </summary>
    [Flags]
    public enum TransportTypes
    {
        TRANSPORT_TYPE_BT = 1,
        TRANSPORT_TYPE_BLE = 2,
        TRANSPORT_TYPE_WIFI = 4,
        TRANSPORT_TYPE_USB = 8,
        TRANSPORT_TYPE_ALL = 15
    }

    /// <summary>
    /// Values 3 to 6 match Feature, and FEATURE_DATA shares 1 with SAP_FEATURE_SOCKET. No member
    /// matches MESSAGE = 2, so a peer listing socket,message,device-certificate,file-transfer
    /// reports DATA, AUTH_DEVICE_CERTIFICATE and FILE_TRANSFER.
    /// </summary>
    public enum FeatureTypes
    {
        FEATURE_DATA = 1,
        FEATURE_AUTH_DEVICE_CERTIFICATE = 3,
        FEATURE_AUTH_DEVICE_REGISTRATION_ID = 4,
        FEATURE_AUTH_USER_CERTIFICATE = 5,
        FEATURE_FILE_TRANSFER = 6
    }

    internal enum Feature
    {
        SAP_FEATURE_SOCKET = 1,
        SAP_FEATURE_MESSAGE = 2,
        SAP_FEATURE_AUTH_DEVICE_CERTIFICATE = 3,
        SAP_FEATURE_AUTH_DEVICE_REGISTRATION_ID = 4,
        SAP_FEATURE_AUTH_USER_CERTIFICATE = 5,
        SAP_FEATURE_FILE_TRANSFER = 6
    }

    public enum PeerStatus { Found, NotConnected, ServiceNotFound, TimedOut, Error }
}
