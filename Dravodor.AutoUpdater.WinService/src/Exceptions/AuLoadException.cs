/*
 * Declares a serializable exception whose constructors add no state of their own and pass any
 * message, inner exception or serialized data to Exception.
 */
using System;
using System.Runtime.Serialization;

namespace Dravodor.AutoUpdater.WinService.Exceptions;

[Serializable]
public class AuLoadException : Exception {
    public AuLoadException() { }

    public AuLoadException(string message) : base(message) { }

    public AuLoadException(string message, Exception innerException) : base(message, innerException) {
    }

    /// <summary>
    /// Restores the exception from serialized data, as serialization of a [Serializable] exception
    /// expects.
    /// </summary>
    protected AuLoadException(SerializationInfo info, StreamingContext context) : base(info, context) { }
}
