/*
 * Handles PluginStateRequest by sending its plugin log to the central service of the request's
 * instance and returning that service's boolean answer.
 */
namespace Dravodor.VarastoStore.Model
{
    using MediatR;
    using NLog;
    using System.Threading;
    using System.Threading.Tasks;

    public class PluginStateRequestHandler : IRequestHandler<PluginStateRequest, bool>
    {
        private readonly IServiceFactory<IVarastoCentralService> varastoCentralServiceFactory;
        private readonly ILogger logger;

        public PluginStateRequestHandler(IServiceFactory<IVarastoCentralService> varastoCentralServiceFactory, ILogger logger)
        {
            this.varastoCentralServiceFactory = varastoCentralServiceFactory;
            this.logger = logger;
        }

        public async Task<bool> Handle(PluginStateRequest message, CancellationToken cancellationToken)
        {
            // A null log is rejected here too, because PluginLog can be set to null after the
            // request is built.
            if (message == null || message.PluginLog == null)
            {
                throw new System.ArgumentNullException("Brak request-a");
            }

            return await varastoCentralServiceFactory.GetService(message.InstanceName).ReportState(message.PluginLog).ConfigureAwait(false);
        }
    }
}
