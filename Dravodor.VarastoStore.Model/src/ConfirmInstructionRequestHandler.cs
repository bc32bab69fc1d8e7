/*
 * Handles ConfirmInstructionRequest by passing all its confirmations, in one call, to the central
 * service of the request's instance. The result comes back unchanged.
 */
namespace Dravodor.VarastoStore.Model
{
    using System.Threading;
    using System.Threading.Tasks;
    using MediatR;
    using NLog;

    public class ConfirmInstructionRequestHandler : IRequestHandler<ConfirmInstructionRequest, bool>
    {
        private readonly IServiceFactory<IVarastoCentralService> varastoCentralServiceFactory;
        private readonly ILogger logger;

        public ConfirmInstructionRequestHandler(IServiceFactory<IVarastoCentralService> varastoCentralServiceFactory, ILogger logger)
        {
            this.varastoCentralServiceFactory = varastoCentralServiceFactory;
            this.logger = logger;
        }

        public async Task<bool> Handle(ConfirmInstructionRequest message, CancellationToken cancellationToken)
        {
            // Repeats the request's own checks, so a null message also fails fast here.
            if(message == null || message.Instructions == null  || message.Instructions.Length == 0)
            {
                throw new System.ArgumentNullException("message");
            }

            // The factory picks the central service by instance name. The array is wrapped in a
            // list DTO, and the service's boolean result is what the handler returns.
            return await this.varastoCentralServiceFactory.GetService(message.InstanceName).ConfirmInstructions(new ConfirmInstructionListDTO { List = message.Instructions }).ConfigureAwait(false);
        }
    }
}
