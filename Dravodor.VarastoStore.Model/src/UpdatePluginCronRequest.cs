/*
 * Immutable MediatR request that carries a plugin's new authorization for one instance. Its
 * properties are get-only and are not checked.
 */
namespace Dravodor.VarastoStore.Model
{
    using MediatR;

    public class UpdatePluginCronRequest : IRequest<bool>
    {
        public string InstanceName { get; }
        public string PluginName { get; }
        public PluginAuthorizationDto PluginAuthorization { get; }

        public UpdatePluginCronRequest(string instanceName, string pluginName, PluginAuthorizationDto pluginAuthorization)
        {
            this.InstanceName = instanceName;
            this.PluginName = pluginName;
            this.PluginAuthorization = pluginAuthorization;
        }
    }
}
