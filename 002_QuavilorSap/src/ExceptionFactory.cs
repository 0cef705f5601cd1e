/*
 * Turns native codes from three families of calls (general results, socket results and
 * connectionless message transfer statuses) into .NET exceptions, and logs each code first.
 * Callers throw the returned exception. The compiler fills the caller attributes, so the log entry
 * and the message point at the calling method, not at this factory.
 */
using System;

using Tizen;
using static Interop.Sap;

namespace Quavilor.Sap
{
    internal static class ExceptionFactory
    {
        /// <summary>
        /// file, func and line are filled in by the compiler from the call site, so callers pass
        /// only the tag and the code. For example, a failure raised inside Open logs Open's file
        /// and line and produces the message "Open failed.".
        /// </summary>
        internal static Exception CreateException(string logTag, Result result,
            [System.Runtime.CompilerServices.CallerFilePath] string file = "",
            [System.Runtime.CompilerServices.CallerMemberName] string func = "",
            [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
        {
            Log.Error(logTag, $"Result= {result}", file, func, line);

            switch (result)
            {
                // The failure code and any code not listed both give SapException. Only the
                // permission code and the timeout code get distinct types,
                // UnauthorizedAccessException and TimeoutException.
                case Result.SAP_RESULT_FAILURE:
                    return new SapException($@"{func} failed.");
                case Result.SAP_RESULT_PERMISSION_DENIED:
                    return new UnauthorizedAccessException(
                        "Permission denied: http://developer.quavilor.com/tizen/privilege/accessoryprotocol");
                case Result.SAP_RESULT_TIMEOUT:
                    return new TimeoutException($@"{func} timeout.");
                default:
                    return new SapException($@"{func} failed.");
            }
        }

        internal static Exception CreateException(string logTag, SocketResult result,
            [System.Runtime.CompilerServices.CallerFilePath] string file = "",
            [System.Runtime.CompilerServices.CallerMemberName] string func = "",
            [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
        {
            // The messages below are fixed strings and do not include the calling method's name,
            // unlike the overload above.
            Log.Error(logTag, $"SocketResult= {result}", file, func, line);

            switch (result)
            {
                case SocketResult.SAP_SOCKET_RESULT_INVALID_ARGUMENTS:
                    return new ArgumentException("Invalid arguments.");
                case SocketResult.SAP_SOCKET_RESULT_INVALID_SERVICE_CONNECTION:
                    return new ArgumentNullException("Invalid connection.");
                case SocketResult.SAP_SOCKET_RESULT_NETWORK_FAILURE:
                    return new SapException("Network failure.");
                case SocketResult.SAP_SOCKET_RESULT_PERMISSION_DENIED:
                    return new UnauthorizedAccessException(
                        "Permission denied: http://developer.quavilor.com/tizen/privilege/accessoryprotocol");
                case SocketResult.SAP_SOCKET_RESULT_BUFFER_FULL:
                    // A full buffer gets its own exception type, so callers of Send can catch it
                    // separately from other SapException cases.
                    return new SapBufferFullException("Buffer is full.");
                case SocketResult.SAP_SOCKET_RESULT_INTERNAL_ERROR:
                    return new SapException("Internal error.");
                default:
                    return new SapException("Socket connection failed.");
            }
        }

        internal static Exception CreateException(string logTag, MessageTransferStatus status,
            [System.Runtime.CompilerServices.CallerFilePath] string file = "",
            [System.Runtime.CompilerServices.CallerMemberName] string func = "",
            [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
        {
            Log.Error(logTag, $"Status= {status}", file, func, line);

            // Every status becomes a SapException and only the message differs. Statuses not
            // listed include the raw status value in the message.
            switch (status)
            {
                case MessageTransferStatus.SAP_CONNECTIONLESS_TRANSFER_FRAMEWORK_INTERNAL_ERROR:
                    return new SapException("Failed to deliver message");
                case MessageTransferStatus.SAP_CONNECTIONLESS_TRANSFER_NETWORK_ERROR:
                    return new SapException("Message transfer network error");
                case MessageTransferStatus.SAP_CONNECTIONLESS_TRANSFER_PEER_APP_ERROR:
                    return new SapException("Message transfer peer app not alive error");
                case MessageTransferStatus.SAP_CONNECTIONLESS_TRANSFER_UNKNOWN_ERROR:
                    return new SapException("Message transfer status unknown error");
                default:
                    return new SapException($"Message transfer status failed: {status}");
            }
        }
    }
}
