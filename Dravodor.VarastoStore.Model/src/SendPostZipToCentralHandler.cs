/*
 * Dispatcher handler that takes POST requests aimed at central whose body carries a
 * SendPostDataDto as JSON. CanHandle recognises such a body by its text alone. HandleRequest
 * deserializes the body and passes it, with the URI, parameters and headers, to
 * SendPostZipToCentral of the central service for the named instance.
 */
using Dravodor.VarastoStore.Model.PluginManagement.DTOs;
using NLog;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dravodor.VarastoStore.PluginInterface;

namespace Dravodor.VarastoStore.Model
{
    public class SendPostZipToCentralHandler : DispatcherHandlerAbstract
    {
        public SendPostZipToCentralHandler(ILogger logger, IServiceFactory<IVarastoCentralService> varastoCentralServiceFactory) :
          base(logger, varastoCentralServiceFactory)
        {

        }

        public override bool CanHandle(HostTarget hostTarget, string instanceName, string apiUri, string apiMethod, IList<KeyValuePair<string, string>> parameters, string body)
        {
            // A plain substring test with no parsing: any body containing both names matches, and
            // a null body never does.
            var isPackage = body != null && body.Contains("FileToSendFullPath") && body.Contains("ImportId");
            
            // The POST check ignores case, so "Post" and "POST" also match; a null apiMethod
            // throws here. The package always goes to central, as in SendGetZipToCentralHandler.
            return apiMethod.Equals("post", StringComparison.InvariantCultureIgnoreCase) && isPackage && hostTarget == HostTarget.Central;
        }

        protected override async Task<CentralResultDTO> HandleRequest(HostTarget hostTarget, string instanceName, string apiUri, string apiMethod, IList<KeyValuePair<string, string>> parameters, string body, IList<KeyValuePair<string, string>> headers, ResultType resultType)
        {
            var centralService = varastoCentralServiceFactory.GetService(instanceName);
            // Fields absent from the JSON keep their defaults, such as 0 for the package numbers
            // and Guid.Empty for ImportId.
            var dto = JsonConvert.DeserializeObject<SendPostDataDto>(body);
            return await centralService.SendPostZipToCentral(apiUri, parameters, dto, headers).ConfigureAwait(false);
        }

    }
}
