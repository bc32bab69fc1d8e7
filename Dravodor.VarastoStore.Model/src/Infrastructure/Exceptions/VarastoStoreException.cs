/*
 * Exception type for this code's own failures, such as a missing connection string during config
 * migration, with the three standard Exception constructors.
 */
using System;

namespace Dravodor.VarastoStore.Model.Infrastructure.Exceptions
{
    [Serializable]
    public class VarastoStoreException : Exception
    {
        public VarastoStoreException()
        {
        }

        public VarastoStoreException(string message)
           : base(message)
        {
        }

        public VarastoStoreException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

    }
}
