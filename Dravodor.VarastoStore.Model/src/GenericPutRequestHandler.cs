using System.Collections.Generic;
using System.Threading.Tasks;
using Dravodor.VarastoStore.PluginInterface;
using NLog;

namespace Dravodor.VarastoStore.Model
{
    /// <summary>
    /// Hanldles varastoservice PUT request that was not found by master api.
    /// </summary>
    public class GenericPutRequestHandler : DispatcherHandlerAbstract
    {
        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="logger">ilogger</param>
        /// <param name="varastoCentralServiceFactory">servicefactory</param>
        public GenericPutRequestHandler(ILogger logger, IServiceFactory<IVarastoCentralService> varastoCentralServiceFactory)
            :base(logger, varastoCentralServiceFactory)
        {

        }

        /// <summary>
        /// Handles only PUT requests for central, authserver or other hosts
        /// </summary>
        /// <param name="hostTarget"></param>
        /// <param name="instanceName"></param>
        /// <param name="apiUri"></param>
        /// <param name="apiMethod"></param>
        /// <param name="parameters"></param>
        /// <param name="body"></param>
        /// <returns></returns>
        public override bool CanHandle(HostTarget hostTarget, string instanceName, string apiUri, string apiMethod, IList<KeyValuePair<string, string>> parameters, string body)
        {
            // Only the exact upper-case "PUT" matches, and only for the Central, AuthServer and
            // Other targets. Other methods or targets fall through to other handlers.
            return apiMethod == "PUT" && (hostTarget == HostTarget.Central || hostTarget == HostTarget.AuthServer || hostTarget == HostTarget.Other);
        }

        /// <summary>
        /// Forwards the request to the target host.
        /// The result is returend as is
        /// </summary>
        /// <param name="hostTarget">host to send post request</param>
        /// <param name="instanceName">instance name</param>
        /// <param name="apiUri">postapi uri</param>
        /// <param name="apiMethod">api method</param>
        /// <param name="parameters">unmodified query parameters</param>
        /// <param name="body">unmodified body content</param>
        /// <param name="headers">unmodified request headers</param>
        /// <param name="resultType">result type : return JSON or bytearray</param>
        /// <returns>json</returns>
        protected override async Task<CentralResultDTO> HandleRequest(
            HostTarget hostTarget, string instanceName, string apiUri, string apiMethod,
            IList<KeyValuePair<string, string>> parameters, string body,
            IList<KeyValuePair<string, string>> headers, ResultType resultType)

        {
            // The request is forwarded as received to the service for this instance, and its
            // result is returned as is. The apiMethod and resultType arguments are not passed on.
            return await varastoCentralServiceFactory.GetService(instanceName).SendHttpPutRequest(hostTarget, apiUri, parameters, body, headers).ConfigureAwait(false);
        }
    }
}
