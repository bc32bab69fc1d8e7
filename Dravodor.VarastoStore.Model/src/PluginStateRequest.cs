/*
 * MediatR request that reports a plugin's log state for one instance to the central service.
 */
namespace Dravodor.VarastoStore.Model
{
    using System;
    using MediatR;

    public class PluginStateRequest : IRequest<bool>
    {
        public string InstanceName { get; private set; }

        public PluginLogDto PluginLog { get; set; }

        public PluginStateRequest(PluginLogDto pluginHistory, string instanceName)
        {
            // The property has a public setter, so PluginLog can still be replaced after
            // construction. For that reason the handler checks it again.
            if (pluginHistory == null)
            {
                throw new ArgumentNullException(nameof(pluginHistory));
            }

            if (string.IsNullOrWhiteSpace(instanceName))
            {
                throw new ArgumentNullException(nameof(instanceName));
            }

            this.PluginLog = pluginHistory;
            this.InstanceName = instanceName;
        }
    }
}
