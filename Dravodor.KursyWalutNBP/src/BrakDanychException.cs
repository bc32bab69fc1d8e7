/*
 * Exception the exchange-rate service throws when the NBP API answers 404, or when a day's table
 * holds none of the requested currency codes.
 */
using System;
using System.Runtime.Serialization;

namespace Dravodor.KursyWalutNBP
{
    [Serializable]
    public class BrakDanychException : Exception
    {
        public BrakDanychException() { }

        public BrakDanychException(String message) : base(message) { }

        public BrakDanychException(String message, Exception inner) : base(message, inner) { }

        protected BrakDanychException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
