/*
 * Lets plugins send POST calls through the host. The public entry points reject a null plugin and
 * then hand the call to internal methods. The central variant first checks that the plugin may use
 * the named instance, then passes the request to the shared dispatcher chain aimed at the central
 * target. A denied plugin gets a failed result with a message instead of an exception, so callers
 * must check the returned result.
 */
using Dravodor.VarastoStore.PluginInterface;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Dravodor.VarastoStore.Model
{
    /// <summary>
    /// Klasa zapewniająca dostęp do usług Varasto z wnętrza pluginów
    /// </summary>
    public partial class VarastoPluginHostService : IVarastoPluginHostService, IVarastoHost, IDisposable
    {
        public Task<CentralResultDTO> SendPostToCentral(dynamic plugin,
                                                    string instanceName,
                                                    string apiUri,
                                                    IList<KeyValuePair<string, string>> parameters,
                                                    string body,
                                                    IList<KeyValuePair<string, string>> headers)        
        {
            // The check sits outside any async method, so a null plugin throws at call time rather
            // than being stored in the returned task.
            if (plugin == null)
                throw new ArgumentNullException("plugin");           
            return SendPostToCentralInternal(plugin, instanceName, apiUri, parameters, body, headers);
        }

        public Task<CentralResultDTO> SendPostRequest(dynamic plugin,
                                                       string instanceName,
                                                       string apiUri,
                                                       IList<KeyValuePair<string, string>> parameters,
                                                       string body,
                                                       IList<KeyValuePair<string, string>> headers)
        {
            if (plugin == null)
                throw new ArgumentNullException("plugin");
            // Same synchronous null guard; the rest of the work is left to
            // SendPostRequestInternal.
            return SendPostRequestInternal(plugin, instanceName, apiUri, parameters, body, headers);
        }

       

        
        /// <summary>
        /// Returns a failed CentralResultDTO with no payload when CheckPermission rejects the
        /// plugin for instanceName; the message uses the plugin name without its namespace and the
        /// requested apiUri.
        /// </summary>
        private async Task<CentralResultDTO> SendPostToCentralInternal(dynamic plugin,
                                                     string instanceName,
                                                     string apiUri,
                                                     IList<KeyValuePair<string, string>> parameters,
                                                     string body,
                                                     IList<KeyValuePair<string, string>> headers)
        {
            // Sprawdz czy zarejestrowany plugin ma prawo żądania
            if (!CheckPermission(plugin, instanceName))
                return await Task.FromResult<CentralResultDTO>(new CentralResultDTO(false, null, String.Format("Brak dostępu plugina {0} do metody POST {1}", GetPluginNameWithoutNamespace(plugin.Name), apiUri))).ConfigureAwait(false);
           
            // Permitted requests go to the dispatcher chain with the central target, the fixed
            // verb POST and ResultType.UNDEFINED, and its result is returned unchanged.
            return await dispatcherChain.Handle(HostTarget.Central,
                                        instanceName,
                                        apiUri,
                                        "POST",
                                        parameters,
                                        body,
                                        headers,
                                        ResultType.UNDEFINED).ConfigureAwait(false);
        }

    }
}
