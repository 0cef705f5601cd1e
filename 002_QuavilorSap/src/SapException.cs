/*
 * Provides a SAP-specific exception type that callers can catch as an InvalidOperationException.
 */
using System;

namespace Quavilor.Sap
{
    public class SapException : InvalidOperationException
    {
        public SapException() : base() { }
        public SapException(string message) : base(message) { }
        public SapException(string message, Exception innerException) : base(message, innerException) { }
    }
}
