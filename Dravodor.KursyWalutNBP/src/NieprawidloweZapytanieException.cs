/*
 * Exception for a request the NBP API rejected, thrown by the service on a 400 status or when the
 * error body reports the 93-day range limit.
 */
using System;
using System.Runtime.Serialization;

namespace Dravodor.KursyWalutNBP
{
    [Serializable]
    public class NieprawidloweZapytanieException : Exception
    {
        public NieprawidloweZapytanieException() { }

        public NieprawidloweZapytanieException(String message) : base(message) { }

        public NieprawidloweZapytanieException(String message, Exception inner) : base(message, inner) { }

        protected NieprawidloweZapytanieException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
