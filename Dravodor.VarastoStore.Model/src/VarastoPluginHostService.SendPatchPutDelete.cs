/*
 * Sends PATCH, PUT and DELETE requests on behalf of a plugin to a named instance. The public entry
 * points reject a null plugin straight away, then hand off to private async methods. Those methods
 * check the plugin's permission for the instance, and on refusal return a failed CentralResultDTO
 * with a message instead of throwing. Permitted calls go to the shared dispatcherChain with
 * HostTarget.Other and the HTTP verb as a string.
 */
using System.Collections.Generic;
using System.Security.Principal;
using System.Management;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Dravodor.VarastoStore.Settings;
using System;
using System.Collections.Concurrent;
using System.Security;
using NLog;
using Dravodor.VarastoStore.PluginInterface;
using Polly;
using Polly.CircuitBreaker;
using Polly.Registry;
using Polly.Retry;
using Polly.Timeout;
using RestSharp;
using System.Security.Authentication;
using DeviceId;
using Newtonsoft.Json;
using Polly.Fallback;
using NLog.Targets.Wrappers;
using NLog.Targets;
using System.ServiceProcess;
using System.Xml.Serialization;
using DeviceId.Encoders;
using DeviceId.Formatters;
using System.Transactions;
using Seterlund.CodeGuard;
using Dravodor.VarastoStore.Model;
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;

#pragma warning disable CA1416 // Walidacja zgodności z platformą

namespace Dravodor.VarastoStore.Model
{
    public partial class VarastoPluginHostService : IVarastoPluginHostService, IVarastoHost, IDisposable
    {
        private async Task<CentralResultDTO> SendPatchRequestInternal(
            object plugin,
            string instanceName,
            string apiUri,
            IList<KeyValuePair<string, string>> parameters,
            string body,
            IList<KeyValuePair<string, string>> headers)
        {
            // Casting to dynamic picks the CheckPermission overload from the plugin's runtime
            // type, and reads Name at runtime. A plugin type with no matching overload or Name
            // member fails with a binder exception rather than a denial.
            if (!CheckPermission((dynamic)plugin, instanceName))
                return await Task.FromResult(new CentralResultDTO(false, null, string.Format("Brak dostępu plugina {0} do metody PATCH {1}", GetPluginNameWithoutNamespace(((dynamic)plugin).Name), apiUri))).ConfigureAwait(false);
            // The verb string is what tells the dispatcher chain which kind of request to send.
            return await dispatcherChain.Handle(HostTarget.Other, instanceName, apiUri, "PATCH", parameters, body, headers).ConfigureAwait(false);
        }

        public Task<CentralResultDTO> SendPutRequest(object plugin, string instanceName, string apiUri, IList<KeyValuePair<string, string>> parameters, string body, IList<KeyValuePair<string, string>> headers)
        {
            // This method is not async, so a null plugin throws at the call itself instead of
            // being stored in the returned task.
            if (plugin == null)
                throw new ArgumentNullException("plugin");

            return SendPutRequestInternal(plugin, instanceName, apiUri, parameters, body, headers);
        }

        private async Task<CentralResultDTO> SendPutRequestInternal(
            object plugin,
            string instanceName,
            string apiUri,
            IList<KeyValuePair<string, string>> parameters,
            string body,
            IList<KeyValuePair<string, string>> headers)
        {
            // A denial comes back as an unsuccessful result, so callers must check the result
            // rather than catch an exception.
            if (!CheckPermission((dynamic)plugin, instanceName))
                return await Task.FromResult(new CentralResultDTO(false, null, string.Format("Brak dostępu plugina {0} do metody PUT {1}", GetPluginNameWithoutNamespace(((dynamic)plugin).Name), apiUri))).ConfigureAwait(false);
            return await dispatcherChain.Handle(HostTarget.Other, instanceName, apiUri, "PUT", parameters, body, headers).ConfigureAwait(false);
        }

        public Task<CentralResultDTO> SendDeleteRequest(object plugin, string instanceName, string apiUri, IList<KeyValuePair<string, string>> parameters, IList<KeyValuePair<string, string>> headers)
        {
            // The null check runs before the task is created, as in SendPutRequest.
            if (plugin == null)
                throw new ArgumentNullException("plugin");

            return SendDeleteRequestInternal(plugin, instanceName, apiUri, parameters, headers);
        }


    }
}
