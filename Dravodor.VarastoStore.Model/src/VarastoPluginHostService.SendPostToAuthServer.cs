/*
 * Sends POST and PATCH requests from plugins to remote servers through the host's dispatcher
 * chain, and checks the plugin's permission for the instance before each POST. Each public entry
 * point rejects a null plugin, then hands off to a private async method that takes the plugin as
 * dynamic, so the CheckPermission call and the Name property are bound at run time. The two POST
 * paths differ only in the HostTarget given to the dispatcher: AuthServer or Other. A denied POST
 * does not throw; it returns a failed CentralResultDTO whose message names the plugin and the
 * endpoint.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dravodor.VarastoStore.PluginInterface;
using Newtonsoft.Json;
using NLog;
using RestSharp;
using RestSharp.Authenticators;

namespace Dravodor.VarastoStore.Model
{
    public partial class VarastoPluginHostService : IVarastoPluginHostService, IVarastoHost, IDisposable
    {
        /// <summary>
        /// Wysyła żądanie POST do serwera autoryzacji
        /// </summary>
        /// <param name="plugin">plugin z którego metody tej chcemy wysłać żądanie</param>
        /// <param name="instanceName">nazwa lokalizacji</param>
        /// <param name="apiUri">obowiązkowa wartość; endpoint metody</param>
        /// <param name="parameters">obowiązkowa wartość; lista parmaetrów w postaci para klucz-wartość parametr-wartość</param>
        /// <param name="body">body</param>
        /// <param name="headers">nagłówki w postaci klucz-wartość</param>
        public Task<CentralResultDTO> SendPostToAuthServer(object plugin, string instanceName, string apiUri,
                                                       IList<KeyValuePair<string, string>> parameters, string body, IList<KeyValuePair<string, string>> headers)
        {
            // The check sits in this non-async method so that a null plugin throws to the caller
            // at once, instead of being stored inside the returned task.
            if (plugin is null)
            {
                throw new ArgumentNullException(nameof(plugin));
            }

            return SendPostToAuthServerInternal(plugin, instanceName, apiUri, parameters, body, headers);
        }

        /// <summary>
        /// Because plugin is dynamic here, CheckPermission and plugin.Name are resolved at run time
        /// rather than compile time.
        /// </summary>
        private async Task<CentralResultDTO> SendPostToAuthServerInternal(dynamic plugin, string instanceName, string apiUri,
                                                               IList<KeyValuePair<string, string>> parameters, string body, IList<KeyValuePair<string, string>> headers)
        {
            if (!CheckPermission(plugin, instanceName))
            {
                // Denial is a result, not an exception: success is false, the second value is
                // null, and the Polish message holds the plugin name without its namespace plus
                // apiUri.
                return await Task.FromResult(new CentralResultDTO(false, null,
                string.Format("Brak dostępu plugina {0} do metody POST {1}", GetPluginNameWithoutNamespace(plugin.Name), apiUri))).ConfigureAwait(false);
            }

            // A permitted request goes to the dispatcher chain aimed at the auth server with verb
            // POST, and whatever the chain returns is passed back unchanged.
            return await dispatcherChain.Handle(HostTarget.AuthServer, instanceName, apiUri, "POST", parameters, body, headers, ResultType.NoError).ConfigureAwait(false);
        }


        /// <summary>
        /// Uses the same permission gate and failure message as the auth-server variant, but the
        /// dispatcher target is HostTarget.Other.
        /// </summary>
        private async Task<CentralResultDTO> SendPostRequestInternal(dynamic plugin, string instanceName, string apiUri,
                                                          IList<KeyValuePair<string, string>> parameters, string body, IList<KeyValuePair<string, string>> headers)
        {
            if (!CheckPermission(plugin, instanceName))
            {
                return await Task.FromResult(new CentralResultDTO(false, null,
                string.Format("Brak dostępu plugina {0} do metody POST {1}", GetPluginNameWithoutNamespace(plugin.Name), apiUri))).ConfigureAwait(false);
            }

            return await dispatcherChain.Handle(HostTarget.Other, instanceName, apiUri, "POST", parameters, body, headers, ResultType.NoError).ConfigureAwait(false);
        }

        /// <summary>
        /// Wysyłanie żądania Patch
        /// </summary>
        /// <param name="plugin">plugin z którego wysyłamy żądanie</param>
        /// <param name="parameters">obowiązkowa wartość; lista parmaetrów w postaci para klucz-wartość parametr-wartość</param>
        /// <param name="body">body</param>
        /// <param name="headers">nagłówki w postaci klucz-wartość</param>
        public Task<CentralResultDTO> SendPatchRequest(object plugin, string instanceName, string apiUri,
                                                       IList<KeyValuePair<string, string>> parameters, string body, IList<KeyValuePair<string, string>> headers)
        {
            if (plugin is null)
            {
                throw new ArgumentNullException(nameof(plugin));
            }

            // The null check runs synchronously here, as in SendPostToAuthServer, before the
            // internal PATCH method receives the plugin.
            return SendPatchRequestInternal(plugin, instanceName, apiUri, parameters, body, headers);
        }
    }
}
