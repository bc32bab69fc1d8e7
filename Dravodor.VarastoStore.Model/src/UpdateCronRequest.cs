/*
 * MediatR request that carries cron settings, keyed by config key, for one instance.
 * UpdateCronRequestHandler reads it.
 */
namespace Dravodor.VarastoStore.Model
{
    using System;
    using System.Collections.Generic;
    using MediatR;

    public class UpdateCronRequest : IRequest<bool>
    {
        public string InstanceName { get; private set; }

        public Dictionary<string, string> Parameters { get; set; }

        public UpdateCronRequest(Dictionary<string, string> parameters, string instanceName)
        {
            // An empty dictionary is accepted. The handler then falls back to its default cron for
            // each job.
            if (parameters == null)
            {
                throw new ArgumentNullException(nameof(parameters));
            }

            if (string.IsNullOrWhiteSpace(instanceName))
            {
                throw new ArgumentNullException(nameof(instanceName));
            }

            this.Parameters = parameters;
            this.InstanceName = instanceName;
        }
    }
}
