/*
 * Thin wrapper over MediatR. Each method checks its request and sends it, and MediatR routes it to
 * the matching handler, such as ConfirmInstructionRequestHandler or UpdateCronRequestHandler.
 * UpdateCron and UpdatePluginAuthorizations block on the result. The other methods return tasks.
 */
namespace Dravodor.VarastoStore.Model
{
    using System;
    using System.Threading.Tasks;
    using MediatR;
    using NLog;

    public class VarastoMediatorService : IVarastoMediatorService, IAutoServiceRegister
    {
        private readonly IMediator mediator;
        private readonly ILogger logger;

        public VarastoMediatorService(IMediator mediator, ILogger logger)
        {
            this.mediator = mediator;
            this.logger = logger;
        }
        public bool UpdateCron(UpdateCronRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // Reading Result blocks until the handler finishes. Exceptions reach the caller
            // wrapped in an AggregateException.
            return this.mediator.Send(request).Result;
        }

        public async Task<bool> SendConfirmInstructions(ConfirmInstructionRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            return await this.mediator.Send(request).ConfigureAwait(false);
        }

        public async Task<bool> ReportPluginState(PluginStateRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            return await this.mediator.Send(request).ConfigureAwait(false);
        }

        public async Task<bool> UpdatePluginCron(UpdatePluginCronRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            return await this.mediator.Send(request).ConfigureAwait(false);
        }

        public bool UpdatePluginAuthorizations(UpdatePluginAuthorizationsRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // The request constructor already rejects a null name, so this check only guards
            // against an unexpected state.
            if (request.InstanceName == null)
            {
                throw new ArgumentException("Instance name was not provided");
            }

            // Blocks like UpdateCron. The boolean is false when the central service returned no
            // authorizations.
            return this.mediator.Send(request).Result;
        }
    }
}
