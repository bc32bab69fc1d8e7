/*
 * Exception type for module errors; its constructors pass the message and inner exception straight
 * to Exception.
 */
using System;

namespace Dravodor.AutoUpdater.MainModules
{
    public class MainModuleException : Exception
    {
        public MainModuleException() : base()
        {
        }
        public MainModuleException(string message) : base(message)
        {
        }
        public MainModuleException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
