using System;
using System.Runtime.CompilerServices;

namespace Quavilor.Sap
{
    internal static class ExceptionFactory
    {
        /// <summary>
        /// Throws the exception CreateException maps a non-success native result to.
        /// </summary>
        internal static void Assert(this Result result, string func)
        {
            if (result != Result.SAP_RESULT_SUCCESS)
                throw CreateException(Service.LOG_TAG, result, func: func);
        }

        /// <summary>
        /// Only an internal error fails a search; the other found results end it without a peer.
        /// </summary>
        internal static void Assert(this Interop.Sap.PeerAgentFoundResult result, string func)
        {
            if (result == Interop.Sap.PeerAgentFoundResult.SAP_PEER_AGENT_FOUND_RESULT_INTERNAL_ERROR)
                throw new SapException(result + " > " + func);
        }

        /// <summary>
        /// Maps the invalid-file, no-space and rejected codes to dedicated types. Everything else,
        /// including success, falls to the generic Exception with the caller location.
        /// </summary>
        internal static Exception CreateException(string logTag, Result result,
            [CallerFilePath] string file = "", [CallerMemberName] string func = "", [CallerLineNumber] int line = 0)
        {
            return result switch
            {
                Result.SAP_RESULT_INVALID_FILE => new SapInvalidFileException(),
                Result.SAP_RESULT_NO_SPACE => new SapOutOfMemoryException(),
                Result.SAP_RESULT_REJECTED => new SapRejectedException(),
                _ => new Exception(result.ToString() + " > " + string.Format("{0} -> {1} -> line {2}", file, func, line))
            };
        }

        /// <summary>
        /// Maps eight SocketResult codes. SAP_SOCKET_NO_ERROR also maps, to a SapException named
        /// after it, so a caller must test for success itself before asking for an exception.
        /// </summary>
        internal static Exception CreateException(string logTag, SocketResult result,
            [CallerFilePath] string file = "", [CallerMemberName] string func = "", [CallerLineNumber] int line = 0)
        {
            return result switch
            {
                SocketResult.SAP_SOCKET_BUFFER_FULL => new SapBufferFullException(),
                SocketResult.SAP_SOCKET_CHANNEL_ID_NOT_EXIST => new SapChannelDoesNotExistException(),
                SocketResult.SAP_SOCKET_CONNECTION_TERMINATED => new SapConnectionTerminatedException(),
                SocketResult.SAP_SOCKET_CONTAINS_NO_DATA => new SapNoDataException(),
                SocketResult.SAP_SOCKET_INVALID_PARAMETER => new SapInvalidParameterException(),
                SocketResult.SAP_SOCKET_NO_ERROR => new SapException("SAP_SOCKET_NO_ERROR"),
                SocketResult.SAP_SOCKET_OPERATION_BUSY => new SapBusyOperationException(),
                SocketResult.SAP_SOCKET_PERMISSION_DENIED => new SapPermissionDeniedException(),
                _ => new Exception(result.ToString() + " > " + string.Format("{0} -> {1} -> line {2}", file, func, line))
            };
        }

        /// <summary>
        /// Peer.SendMessage calls this only for statuses other than success. Example:
        /// SAP_MESSAGE_TRANSFER_FAIL_NOT_FOUND gives SapPeerNotFoundException, and an unlisted
        /// status gets the generic message with the caller location.
        /// </summary>
        internal static Exception CreateException(string logTag, MessageTransferStatus status,
            [CallerFilePath] string file = "", [CallerMemberName] string func = "", [CallerLineNumber] int line = 0)
        {
            return status switch
            {
                MessageTransferStatus.SAP_MESSAGE_TRANSFER_FAIL_INVALID_DATA => new SapInvalidDataException(),
                MessageTransferStatus.SAP_MESSAGE_TRANSFER_FAIL_NOT_FOUND => new SapPeerNotFoundException(),
                MessageTransferStatus.SAP_MESSAGE_TRANSFER_SUCCESS => new SapException("SAP_MESSAGE_TRANSFER_SUCCESS"),
                _ => new Exception(status.ToString() + " > " + string.Format("{0} -> {1} -> line {2}", file, func, line))
            };
        }
    }


    public class SapInvalidFileException : SapException { }
    public class SapOutOfMemoryException : SapException { }
    public class SapRejectedException : SapException { }
    public class SapChannelDoesNotExistException : SapException { }
    public class SapConnectionTerminatedException : SapException { }
    public class SapNoDataException : SapException { }
    public class SapInvalidParameterException : SapException { }
    public class SapBusyOperationException : SapException { }
    public class SapPermissionDeniedException : SapException { }
    public class SapInvalidDataException : SapException { }
    public class SapPeerNotFoundException : SapException { }
}
