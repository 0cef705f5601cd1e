/*
 * Carries the ConnectionStatus that StatusChanged reports. It is built either from a status
 * directly or by mapping native connection result codes and termination reason codes onto a
 * status.
 */
namespace Quavilor.Sap
{
    /// <summary>
    /// Connection Status arguments
    /// </summary>
    public class ConnectionStatusEventArgs
    {
        /// <summary>
        /// The current connection status
        /// </summary>
        public readonly ConnectionStatus Reason;

        internal ConnectionStatusEventArgs(ConnectionStatus reason)
        {
            Reason = reason;
        }

        internal ConnectionStatusEventArgs(ServiceConnectionResult reason)
        {
            // Both the success code and the already-exists code map to Connected.
            if (reason == ServiceConnectionResult.SAP_CONNECTION_SUCCESS ||
                reason == ServiceConnectionResult.SAP_CONNECTION_ALREADY_EXIST)
            {
                Reason = ConnectionStatus.Connected;
            }
        }

        internal ConnectionStatusEventArgs(ServiceConnectionTerminatedReason reason)
        {
            // A peer disconnect maps to ConnectionClosed and a detached device maps to
            // ConnectionLost. The unknown reason and any code not listed both map to Unknown.
            switch (reason)
            {
                case ServiceConnectionTerminatedReason.SAP_CONNECTION_TERMINATED_REASON_PEER_DISCONNECTED:
                    Reason = ConnectionStatus.ConnectionClosed;
                    break;
                case ServiceConnectionTerminatedReason.SAP_CONNECTION_TERMINATED_REASON_DEVICE_DETACHED:
                    Reason = ConnectionStatus.ConnectionLost;
                    break;
                case ServiceConnectionTerminatedReason.SAP_CONNECTION_TERMINATED_REASON_UNKNOWN:
                    Reason = ConnectionStatus.Unknown;
                    break;
                default:
                    Reason = ConnectionStatus.Unknown;
                    break;
            }
        }
    }
}
