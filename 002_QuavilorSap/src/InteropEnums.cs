/*
 * Codes with the member names this part's files use, beside the shared ones in part 001's
 * SapInterop.cs. Values that cross the native boundary follow stubs/sap/sap.h.
 */
using System;

namespace Quavilor.Sap
{
    internal enum SocketResult
    {
        SAP_SOCKET_RESULT_SUCCESS, SAP_SOCKET_RESULT_INVALID_ARGUMENTS, SAP_SOCKET_RESULT_INVALID_SERVICE_CONNECTION,
        SAP_SOCKET_RESULT_NETWORK_FAILURE, SAP_SOCKET_RESULT_PERMISSION_DENIED, SAP_SOCKET_RESULT_BUFFER_FULL,
        SAP_SOCKET_RESULT_INTERNAL_ERROR
    }

    [Flags]
    public enum TransportTypes { None = 0, Bluetooth = 1, BluetoothLe = 2, Tcp = 4, Usb = 8 }

    public enum FeatureTypes { Socket, Message }
}

internal static partial class Interop
{
    internal static partial class Sap
    {
        internal enum Feature { SAP_FEATURE_SOCKET = 1, SAP_FEATURE_MESSAGE = 2 }

        internal enum MessageTransferStatus
        {
            Success, SAP_CONNECTIONLESS_TRANSFER_FRAMEWORK_INTERNAL_ERROR, SAP_CONNECTIONLESS_TRANSFER_NETWORK_ERROR,
            SAP_CONNECTIONLESS_TRANSFER_PEER_APP_ERROR, SAP_CONNECTIONLESS_TRANSFER_UNKNOWN_ERROR,
            SAP_CONNECTIONLESS_TRANSFER_INVALID_DATA
        }
    }
}
