using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dravodor.VarastoStore.PluginInterface;
using NLog;

namespace Dravodor.VarastoStore.Model
{
    /// <summary>
    /// This class handles GET product requests to central server
    /// and returns the result as zip content
    /// </summary>
    [Obsolete("Use SendGetRequestHandler with RestultType.ByteArray")]
    public class SendGetZipToCentralHandler : DispatcherHandlerAbstract
    {
        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="varastoCentralServiceFactory"></param>
        public SendGetZipToCentralHandler(ILogger logger, IServiceFactory<IVarastoCentralService> varastoCentralServiceFactory)
            : base(logger, varastoCentralServiceFactory)
        {

        }

        /// <summary>
        /// Checks if the current request is a GET request
        /// for a product in central server.
        /// </summary>
        /// <param name="apiUri">request uri</param>
        /// <param name="instanceName">instance name</param>
        /// <param name="apiMethod">http method</param>
        /// <param name="parameters">query parameters</param>
        /// <param name="body">body content</param>
        /// <returns>Whether the request can be handled</returns>
        public override bool CanHandle(HostTarget hostTarget, string instanceName, string apiUri, string apiMethod, IList<KeyValuePair<string, string>> parameters, string body)
        {
            // This matches only the literal route template "/api/Product/{id}", not a uri with a
            // filled-in id. It also overlaps with the generic GET handler for Central, so which
            // one runs depends on the order in which handlers are asked.
            return apiMethod == "GET" && apiUri == "/api/Product/{id}" && hostTarget == HostTarget.Central;
        }

        /// <summary>
        /// This method just pass the request to central server
        /// </summary>
        /// <param name="hostTarget">target host</param>
        /// <param name="instanceName">instace name</param>
        /// <param name="apiUri">request uri</param>
        /// <param name="apiMethod">http and htps methods</param>
        /// <param name="parameters">query parameters</param>
        /// <param name="body">body content</param>
        /// <returns>Zip result from central</returns>
        protected override async Task<CentralResultDTO> HandleRequest(
            HostTarget hostTarget, string instanceName, string apiUri, string apiMethod,
            IList<KeyValuePair<string, string>> parameters, string body,
            IList<KeyValuePair<string, string>> headers, ResultType resultType)
        {
            // The body is passed along even for GET, and the host target is not passed because
            // this call always goes to central. The result is the zip content as returned.
            return await varastoCentralServiceFactory.GetService(instanceName).SendGetZipToCentral(apiUri, parameters, body, headers).ConfigureAwait(false);
        }
    }
}
