using System;
using System.Threading;

namespace Dravodor.VarastoStore.PluginInterface
{
    /// <summary>
    /// Abstract class to be inherited when developing plugins with the interface below V5.
    /// </summary>
    [Obsolete("This abstract class uses old interface. Please use V5 suffix or above")]
    public abstract class VarastoPluginAbstract : IVarastoPlugin
    {
        protected abstract string GetAuthKey();

        public virtual string Name
        {
            // Defaults to the full type name, so the namespace is included; two instances of one
            // type share the name.
            get { return GetType().FullName; }
        }

        protected string InstanceName { get; private set; }

        public IVarastoHost Host { get; set; }

        public virtual bool Initialize(string instanceName)
        {
            // Without a host nothing can be registered, so false is returned and InstanceName
            // stays unset.
            if (Host == null) return false;

            InstanceName = instanceName;
            // The host decides validity; a false return means the plugin must not be used.
            return Host.Register(this, GetAuthKey(), InstanceName);
        }


        public abstract bool Execute(string connectionString, string jsonParameters, CancellationToken cancellationToken);

        /// <summary>
        /// LogDebug with instance name added to message
        /// </summary>
        protected void LogDebug(string message)
        {
            // Host is not null-checked here; calling a log helper before Host is set throws
            // NullReferenceException. InstanceName prefixes every message and is null before
            // Initialize.
            Host.LogDebug(this, $"{InstanceName}: {message}");
        }

        /// <summary>
        /// LogInfo with instance name added to message
        /// </summary>
        protected void LogInfo(string message)
        {
            Host.LogInfo(this, $"{InstanceName}: {message}");
        }


        /// <summary>
        /// LogWarning with instance name added to message
        /// </summary>
        protected void LogWarning(string message)
        {
            Host.LogWarning(this, $"{InstanceName}: {message}");
        }

        /// <summary>
        /// LogError with instance name added to message
        /// </summary>
        protected void LogError(string message, Exception exception = null)
        {
            Host.LogError(this, $"{InstanceName}: {message}", exception);
        }
    }
}
