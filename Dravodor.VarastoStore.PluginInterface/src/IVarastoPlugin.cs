using System.Threading;

namespace Dravodor.VarastoStore.PluginInterface
{
    /// <summary>
    /// Interface to be implemented to write VarastoStore -plugins
    /// Schema versions below V5 (below 5.0.0)
    /// </summary>
    public interface IVarastoPlugin
    {
        /// <summary>
        /// Returns the plugin unique name.
        /// Namespace must be included.
        /// Name should be same if same instances are instantiated.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Central host interface
        /// </summary>
        IVarastoHost Host { get; set; }

        /// <summary>
        /// Initialize this plugin. Plugin should use "Host" -property to register itself.
        /// Registration is valid request by the host only if instance name matches with ones defined in Varasto Config
        /// </summary>
        /// <param name="instanceName">Unique key of this plugin instance. Key is defined in Varasto Config -file</param>
        bool Initialize(string instanceName);

        /// <summary>
        /// This is where actual plugin work is been done
        /// </summary>
        /// <param name="connectionString">VarastoStore database connection-string</param>
        /// <param name="jsonParameters">Each plugin include it's own parameters. Those are defined in Varasto Config-file</param>
        bool Execute(string connectionString, string jsonParameters, CancellationToken cancellationToken);
    }
}
