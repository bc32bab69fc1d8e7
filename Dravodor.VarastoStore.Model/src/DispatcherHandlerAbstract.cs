/*
 * Chain of responsibility for dispatching API requests. Each handler first asks its own CanHandle.
 * If that is true, it runs HandleRequest. Otherwise it forwards the same arguments to the next
 * handler set by SetupNext. When the end of the chain is reached, an error is logged and a failed
 * result is returned instead of throwing.
 */
namespace Dravodor.VarastoStore.Model
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Dravodor.VarastoStore.PluginInterface;
    using NLog;

    public abstract class DispatcherHandlerAbstract
    {
        protected readonly ILogger logger;

        protected readonly IServiceFactory<IVarastoCentralService> varastoCentralServiceFactory;

        /// <summary>
        /// Null means this is the last handler in the chain.
        /// </summary>
        private DispatcherHandlerAbstract nextProcessor;

        /// <summary>
        /// Decides, from the request data alone, whether this handler takes the request. Headers
        /// and the result type are not passed in.
        /// </summary>
        public abstract bool CanHandle(
            HostTarget hostTarget,
            string instanceName,
            string apiUri,
            string apiMethod,
            IList<KeyValuePair<string, string>> parameters,
            string body);

        protected abstract Task<CentralResultDTO> HandleRequest(
            HostTarget hostTarget,
            string instanceName,
            string apiUri,
            string apiMethod,
            IList<KeyValuePair<string, string>> parameters,
            string body,
            IList<KeyValuePair<string, string>> headers,
            ResultType resultType);

        protected DispatcherHandlerAbstract(ILogger logger, IServiceFactory<IVarastoCentralService> varastoCentralServiceFactory)
        {
            this.logger = logger;
            this.varastoCentralServiceFactory = varastoCentralServiceFactory;
        }

        public async Task<CentralResultDTO> Handle(
            HostTarget hostTarget,
            string instanceName,
            string apiUri,
            string apiMethod,
            IList<KeyValuePair<string, string>> parameters,
            string body,
            IList<KeyValuePair<string, string>> headers,
            ResultType resultType = ResultType.SimpleResult)
        {
            // The first handler whose CanHandle returns true wins, so the order of SetupNext calls
            // sets the priority.
            if (this.CanHandle(hostTarget, instanceName, apiUri, apiMethod, parameters, body))
            {
                return await this.HandleRequest(hostTarget, instanceName, apiUri, apiMethod, parameters, body, headers, resultType).ConfigureAwait(false);
            }

            if (this.nextProcessor != null)
            {
                return await this.nextProcessor.Handle(hostTarget, instanceName, apiUri, apiMethod, parameters, body, headers, resultType).ConfigureAwait(false);
            }

            // Only the last handler reaches this point, after every handler before it has
            // declined.
            this.logger.Error("Unable to find processor to handle request: {0} {1}", apiMethod, apiUri);
            return await Task.FromResult(new CentralResultDTO(false, null, "Unable to find processor to handle request")).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the handler it was given, not this one, so a chain can be built as
        /// a.SetupNext(b).SetupNext(c).
        /// </summary>
        public DispatcherHandlerAbstract SetupNext(DispatcherHandlerAbstract nextProcessor)
        {
            this.nextProcessor = nextProcessor;
            return nextProcessor;
        }
    }
}
