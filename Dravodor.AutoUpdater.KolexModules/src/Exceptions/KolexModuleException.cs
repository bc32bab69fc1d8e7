/*
 * Defines an exception type for module errors, built from a message and optionally the exception
 * that caused it.
 */
using System;

namespace Dravodor.AutoUpdater.KolexModules.Exceptions
{
    public class KolexModuleException : Exception
    {
        public KolexModuleException(string message)
            : base(message)
        { }

        public KolexModuleException(string message, Exception innerException)
            : base(message, innerException)
        { }
    }
}
