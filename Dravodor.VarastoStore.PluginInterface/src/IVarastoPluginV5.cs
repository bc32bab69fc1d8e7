using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Dravodor.VarastoStore.PluginInterface
{
    /// <summary>
    /// Interface to be implemented to write VarastoStore -plugins.
    /// 
    /// From V5 (5.0.0) and forward
    /// </summary>
    public interface IVarastoPluginV5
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
        /// <param name="parameters">Each plugin include it's own parameters. Those are defined in Varasto Config-file</param>
        Task<bool> Execute(string connectionString, IList<Parameter> parameters, CancellationToken cancellationToken);

        /// <summary>
        /// Returns parameters this plugin uses
        /// </summary>
        IList<Parameter> GetParameters();


        /// <summary>
        /// Returns the last error as string if it exists. Return null otherwise.
        /// </summary>
        string LastErrorMessage { get; }
    }
}
