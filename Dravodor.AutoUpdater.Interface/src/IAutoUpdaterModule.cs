using Microsoft.Extensions.Logging;

namespace Dravodor.AutoUpdater.Interface
{
    /// <summary>
    /// Contract each plug-in step implements; the host assigns Host and calls SetLoggerFactory
    /// before Execute, which returns whether the step succeeded.
    /// </summary>
    public interface IAutoUpdaterModule
    {
        /// <summary>
        /// Get module name, its a identity key
        /// </summary>
        string Name { get; }
        /// <summary>
        /// Host implementation (Dravodor.AutoUpdater)
        /// </summary>
        IAutoUpdaterHost Host { get; set; }

        /// <summary>
        /// Provides ILogger implementation 
        /// </summary>
        void SetLoggerFactory(ILoggerFactory loggerFactory);

        /// <summary>
        /// Module execution entry point
        /// </summary>
        bool Execute(string jsonParams, string propertyContext = null);
    }
}
