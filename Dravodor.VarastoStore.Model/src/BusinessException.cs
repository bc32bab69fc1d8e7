/*
 * Exception for business-rule failures. UpdateCronRequestHandler throws it when its cron
 * parameters are missing. The protected constructor restores an instance during serialization,
 * which the Serializable attribute requires.
 */
namespace Dravodor.VarastoStore.Model
{
    using System;
    using System.Runtime.Serialization;

    [Serializable]
    public class BusinessException : Exception
    {
        public BusinessException()
            : base()
        {
        }

        public BusinessException(string message)
            : base(message)
        {
        }

        public BusinessException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected BusinessException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
