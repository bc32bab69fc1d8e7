using System.Collections.Generic;
using System.Threading.Tasks;
using Dravodor.VarastoStore.PluginInterface;
using NLog;

namespace Dravodor.VarastoStore.Model
{
    /// <summary>
    /// Hanldles varastoservice GET request that was not found by master api.
    /// </summary>
    public class GenericGetRequestHandler : DispatcherHandlerAbstract
    {
        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="logger">ilogger</param>
        /// <param name="varastoCentralServiceFactory">servicefactory</param>
        public GenericGetRequestHandler(ILogger logger, IServiceFactory<IVarastoCentralService> varastoCentralServiceFactory)
            :base(logger, varastoCentralServiceFactory)
        {

        }

        /// <summary>
        /// Handles only GET requests for central, authserver or other hosts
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
            // Only the exact upper-case "GET" matches, and only for the Central, AuthServer and
            // Other targets. Requests to other targets are left to other handlers.
            return apiMethod == "GET" && (hostTarget == HostTarget.Central || hostTarget == HostTarget.AuthServer || hostTarget == HostTarget.Other);
        }

        /// <summary>
        /// Gets from target host by given uri
        /// </summary>
        /// <param name="hostTarget">host to send get request</param>
        /// <param name="instanceName">instance name</param>
        /// <param name="apiUri">api uri</param>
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
            // No body is sent for GET. The resultType argument decides whether the service returns
            // JSON or a byte array.
            return await varastoCentralServiceFactory.GetService(instanceName).SendHttpGetRequest(hostTarget, apiUri, parameters, headers, resultType).ConfigureAwait(false);
        }
    }
}
