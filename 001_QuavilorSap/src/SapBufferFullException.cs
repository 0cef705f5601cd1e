using System;

namespace Quavilor.Sap
{
    /// <summary>
    /// Produced for SAP_SOCKET_BUFFER_FULL by the SocketResult overload. Its constructors pass the
    /// message and inner exception to SapException.
    /// </summary>
    public class SapBufferFullException : SapException
    {
        public SapBufferFullException()
        {
        }

        public SapBufferFullException(string message) : base(message)
        {
        }

        public SapBufferFullException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
