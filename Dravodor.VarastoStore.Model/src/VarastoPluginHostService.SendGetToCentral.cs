/*
 * Routes GET requests from plugins to the central instance, and finds which known plugin interface
 * a plugin type implements. Each request overload checks the plugin for null, then asks
 * CheckPermission whether the plugin may use the named instance. A denied request comes back as a
 * failed CentralResultDTO carrying a message, not as an exception. An allowed request goes through
 * the shared dispatcherChain with the target, the GET verb and a JSON result type. The dynamic
 * overloads check for null in a plain method before calling an async one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dravodor.VarastoStore.PluginInterface;
using System.Reflection;
using NLog;
using MediatR;
using System.Data.OleDb;
using System.Security.Cryptography;
using Seterlund.CodeGuard;
using Dravodor.VarastoStore.Settings;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;

namespace Dravodor.VarastoStore.Model
{
    /// <summary>
    /// Serwis obsługujący komunikację z centralnym wariantem programu
    /// </summary>
    public partial class VarastoPluginHostService : IVarastoPluginHostService, Dravodor.VarastoStore.PluginInterface.IVarastoHost, IDisposable
    {
        /// <summary>
        /// Zwraca typ interfejsu wewnątrz plugina
        /// Obsługuje także bazowe klasy pluginu
        /// </summary>
        private Type GetInterfaceType(Type pluginType)
        {
            // Array.Find yields null when none of the type's own interfaces is in the known
            // interface list.
            var result = Array.Find(pluginType.GetInterfaces(), p => VarastoPluginInterfaceVersionType.VarastoPluginInterfaceType.Contains(p));

            // Only one level of inheritance is searched: the base type's interfaces are tried once
            // and their result, possibly null, is returned as is.
            if (result != null)
                return result;
            else
                return Array.Find(pluginType.BaseType.GetInterfaces(), p => VarastoPluginInterfaceVersionType.VarastoPluginInterfaceType.Contains(p));
        }

        #region IVarastoHost

        /// <summary>
        /// Typed overload: a denied permission gives a failed result, while a null plugin throws
        /// from the guard.
        /// </summary>
        public async Task<Dravodor.VarastoStore.PluginInterface.CentralResultDTO> SendGetToCentral(
            IVarastoPlugin plugin,
            String instanceName,
            String apiUri,
            IList<KeyValuePair<string, string>> parameters,
            IList<KeyValuePair<string, string>> headers)
        {
            // Runs before CheckPermission, so plugin.Name can be read safely in the denial
            // message.
            Guard.That(plugin).IsNotNull();

            // The denial message uses the plugin name without its namespace plus the requested
            // apiUri, e.g. plugin X asking for GET /orders.
            if (!CheckPermission(plugin, instanceName))
                return await Task.FromResult(new CentralResultDTO(false,
                    null,
                    String.Format("Brak dostępu plugina {0} do metody GET {1}",
                        GetPluginNameWithoutNamespace(plugin.Name), apiUri)))
                    .ConfigureAwait(false);

            // Passes null in the slot between parameters and headers, since this call sends no
            // payload with the GET.
            return await dispatcherChain.Handle(
                HostTarget.Central,
                instanceName, 
                apiUri, 
                "GET", 
                parameters, 
                null, 
                headers, 
                ResultType.Json).ConfigureAwait(false);
        }

        /// <summary>
        /// Dynamic overload: because this method is not async, a null plugin throws right at the
        /// call instead of being stored in the returned Task.
        /// </summary>
        public Task<Dravodor.VarastoStore.PluginInterface.CentralResultDTO> SendGetToCentral(
        dynamic plugin,
        String instanceName,
        String apiUri,
        IList<KeyValuePair<string, string>> parameters,
        IList<KeyValuePair<string, string>> headers)
        {
            // Runs synchronously, before any Task exists.
            if (plugin == null)
                throw new ArgumentNullException("plugin");

            // The dynamic argument makes this call bind at run time.
            return SendGetToCentralInternal(plugin, instanceName, apiUri, parameters, headers);
        }

        /// <summary>
        /// Same flow as the typed overload, but CheckPermission and plugin.Name are resolved at run
        /// time.
        /// </summary>
        private async Task<Dravodor.VarastoStore.PluginInterface.CentralResultDTO> SendGetToCentralInternal(
        dynamic plugin,
        String instanceName,
        String apiUri,
        IList<KeyValuePair<string, string>> parameters,
        IList<KeyValuePair<string, string>> headers)
        {
            // A denial returns a completed result with success set to false and no data.
            if (!CheckPermission(plugin, instanceName))
                return await Task.FromResult(new CentralResultDTO(false, 
                    null, 
                    String.Format("Brak dostępu plugina {0} do metody GET {1}",
                        GetPluginNameWithoutNamespace(plugin.Name), apiUri)))
                    .ConfigureAwait(false);

            // Uses the same dispatcher arguments as the typed overload.
            return await dispatcherChain.Handle(
                HostTarget.Central,
                instanceName, 
                apiUri, 
                "GET", 
                parameters, 
                null, 
                headers,
                ResultType.Json)
            .ConfigureAwait(false);
        }

        /// <summary>
        /// Unlike SendGetToCentral, the caller picks the result type, which defaults to JSON.
        /// </summary>
        public Task<Dravodor.VarastoStore.PluginInterface.CentralResultDTO> SendGetRequest(
        dynamic plugin,
        String instanceName,
        String apiUri,
        IList<KeyValuePair<string, string>> parameters,
        IList<KeyValuePair<string, string>> headers,
        ResultType resultType = ResultType.Json)
        {
            // Throws at once for the same reason as in the dynamic SendGetToCentral.
            if (plugin == null)
                throw new ArgumentNullException("plugin");

            // The optional resultType is passed through unchanged.
            return SendGetRequestInternal(plugin, instanceName, apiUri, parameters, headers, resultType);
        }

        #endregion IVarastoHost
    }
}
