/*
 * A plain exception type with the usual constructor set and no extra state. Together,
 * [Serializable] and the protected serialization constructor let instances be restored from
 * serialized data.
 */
using System;

namespace Dravodor.AutoUpdater.Interface
{
    [Serializable]
    public class ValidateParameterException : Exception
    {
        public ValidateParameterException() { }
        public ValidateParameterException(string message) : base(message) { }
        public ValidateParameterException(string message, Exception innerException) : base(message, innerException) { }
        protected ValidateParameterException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }
}
