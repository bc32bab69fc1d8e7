/*
 * Sends plugin HTTP requests through the shared dispatcher chain, but only after a per-instance
 * permission check. Each entry point first calls CheckPermission with the plugin and the instance
 * name. A denied plugin gets a failed CentralResultDTO whose message names the plugin, the HTTP
 * verb and the URI, and nothing is dispatched. Allowed calls go to dispatcherChain.Handle with a
 * target: Other for generic GETs, AuthServer for auth GETs and Central for POSTs.
 */
using NLog;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Seterlund.CodeGuard;

using Newtonsoft.Json;
using System.Net.NetworkInformation;
using Dravodor.VarastoStore.PluginInterface;
using Autofac;
using System.Net.Http;
using System.Net.Http.Headers;
using Polly;
using RestSharp.Serializers;

namespace Dravodor.VarastoStore.Model
{
    public partial class VarastoPluginHostService : IVarastoPluginHostService, IVarastoHost, IDisposable
    {
        /// <summary>
        /// The caller chooses the result type here, and the denial message uses the plugin's full
        /// Name. Because plugin is dynamic, CheckPermission and Name are bound at run time.
        /// </summary>
        private async Task<CentralResultDTO> SendGetRequestInternal(dynamic plugin, string instanceName, string apiUri, IList<KeyValuePair<string, string>> parameters, IList<KeyValuePair<string, string>> headers, ResultType resultType)
        {
            if (!CheckPermission(plugin, instanceName))
            {
                return await Task.FromResult(new CentralResultDTO(false, null, $"Brak dostępu plugina {plugin.Name} do metody GET {apiUri}")).ConfigureAwait(false);
            }

            // A GET carries no body, so null is passed in the body position.
            return await this.dispatcherChain.Handle(HostTarget.Other, instanceName, apiUri, "GET", parameters, null, headers, resultType).ConfigureAwait(false);
        }

        /// <summary>
        /// This method is not async, so a null plugin throws at the call itself instead of being
        /// stored in the returned task.
        /// </summary>
        public Task<CentralResultDTO> SendGetToAuthServer(dynamic plugin, string instanceName, string apiUri, IList<KeyValuePair<string, string>> parameters, IList<KeyValuePair<string, string>> headers)
        {
            if (plugin == null)
            {
                throw new ArgumentNullException(nameof(plugin));
            }

            return SendGetToAuthServerInternal(plugin, instanceName, apiUri, parameters, headers);
        }

        private async Task<CentralResultDTO> SendGetToAuthServerInternal(dynamic plugin, string instanceName, string apiUri, IList<KeyValuePair<string, string>> parameters, IList<KeyValuePair<string, string>> headers)
        {
            if (!CheckPermission(plugin, instanceName))
            {
                return await Task.FromResult(new CentralResultDTO(false, null, $"Brak dostępu plugina {GetPluginNameWithoutNamespace(plugin.Name)} do metody GET {apiUri}")).ConfigureAwait(false);
            }

            // Auth-server responses are always requested as JSON, whatever the caller expects.
            return await this.dispatcherChain.Handle(HostTarget.AuthServer, instanceName, apiUri, "GET", parameters, null, headers, ResultType.JSON).ConfigureAwait(false);
        }

        public async Task<CentralResultDTO> SendPostToCentral(IVarastoPlugin plugin, string instanceName, string apiUri, IList<KeyValuePair<string, string>> parameters, string body, IList<KeyValuePair<string, string>> headers)
        {
            // Inside this async method, a failed guard shows up through the returned task, not at
            // the call.
            Guard.That(plugin).IsNotNull();

            if (!CheckPermission(plugin, instanceName))
            {
                return await Task.FromResult(new CentralResultDTO(false, null, $"Brak dostępu plugina {GetPluginNameWithoutNamespace(plugin.Name)} do metody POST {apiUri}")).ConfigureAwait(false);
            }

            // No result type is passed here, so Handle decides it.
            return await dispatcherChain.Handle(HostTarget.Central, instanceName, apiUri, "POST", parameters, body, headers).ConfigureAwait(false);
        }
    }
}
