/*
 * Exception thrown by PluginUtils.GetPluginName when the object is null or implements neither
 * IVarastoPluginV5 nor IVarastoPlugin.
 */
using System;

namespace Dravodor.VarastoStore.PluginInterface.Exceptions
{
    public class NotAPluginException : Exception
    {
        public NotAPluginException()
        {
        }

        public NotAPluginException(string message) : base(message)
        {
        }

        public NotAPluginException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
