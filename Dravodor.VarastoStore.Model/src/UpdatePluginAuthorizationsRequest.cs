/*
 * MediatR request that asks for a refresh of plugin authorizations for one instance.
 */
namespace Dravodor.VarastoStore.Model
{
    using System;
    using MediatR;

    public class UpdatePluginAuthorizationsRequest : IRequest<bool>
    {
        public string InstanceName { get; private set; }

        public UpdatePluginAuthorizationsRequest(string instanceName)
        {
            // Only null is rejected. An empty or blank name passes.
            this.InstanceName = instanceName ?? throw new ArgumentNullException(nameof(instanceName));
        }
    }
}
