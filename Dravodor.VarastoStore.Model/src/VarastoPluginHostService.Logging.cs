/*
 * Adds two pieces to the plugin host: a DELETE request path that forwards a plugin's call only
 * after an authorization check, and logging helpers that prefix each message with the plugin's
 * name without its namespace. Both read the plugin's Name, from the interface or bound at runtime
 * from a dynamic object, and share the class's logger, registry and dispatcher chain.
 */
using Autofac;
using Dravodor.VarastoStore.PluginInterface;
using NLog;
using Polly;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Dravodor.VarastoStore.Model
{
    public partial class VarastoPluginHostService : IVarastoPluginHostService, IVarastoHost, IDisposable
    {
        /// <summary>
        /// An unauthorized call becomes a failed CentralResultDTO carrying the message, not an
        /// exception, so callers must check the result flag.
        /// </summary>
        private async Task<CentralResultDTO> SendDeleteRequestInternal(dynamic plugin, string instanceName, string apiUri, IList<KeyValuePair<string, string>> parameters, IList<KeyValuePair<string, string>> headers)
        {
            if (!CheckPermission(plugin, instanceName))
                return await Task.FromResult<CentralResultDTO>(new CentralResultDTO(false, null, string.Format("Brak dostępu plugina {0} do metody DELETE {1}", GetPluginNameWithoutNamespace(plugin.Name), apiUri))).ConfigureAwait(false);

           // Passes the DELETE verb and null for the argument between parameters and headers, then
           // lets the dispatcher chain choose the handler.
           return await dispatcherChain.Handle(HostTarget.Other, instanceName, apiUri, "DELETE", parameters, null, headers, ResultType.NotSet).ConfigureAwait(false);
        }


        /// <summary>
        /// Name is resolved at runtime, so an object without a Name member throws
        /// RuntimeBinderException here.
        /// </summary>
        private bool CheckPermission(dynamic plugin, string instanceName) => registeredPlugins.IsAuthorized(instanceName, plugin.Name);

        public void LogDebug(IVarastoPlugin plugin, string message)
        {
            logger.Debug("{0}: {1}", GetPluginNameWithoutNamespace(plugin.Name), message);
        }

        /// <summary>
        /// Arguments typed as IVarastoPlugin pick the typed overload; this one serves objects only
        /// known dynamically.
        /// </summary>
        public void LogDebug(dynamic plugin, string message)
        {
            logger.Debug("{0}: {1}", GetPluginNameWithoutNamespace(plugin.Name), message);
        }

        public void LogInfo(IVarastoPlugin plugin, string message)
        {
            logger.Info("{0}: {1}", GetPluginNameWithoutNamespace(plugin.Name), message);
        }

        public void LogInfo(dynamic plugin, string message)
        {
            logger.Info("{0}: {1}", GetPluginNameWithoutNamespace(plugin.Name), message);
        }

        public void LogWarning(IVarastoPlugin plugin, string message)
        {
            logger.Warn("{0}: {1}", GetPluginNameWithoutNamespace(plugin.Name), message);
        }

        public void LogWarning(dynamic plugin, string message)
        {
            logger.Warn("{0}: {1}", GetPluginNameWithoutNamespace(plugin.Name), message);
        }

        public void LogError(IVarastoPlugin plugin, string message, Exception ex = null)
        {
            // A non-null exception goes through NLog's exception overload, which attaches it to
            // the log event.
            if (ex == null)
                logger.Error("{0}: {1}", GetPluginNameWithoutNamespace(plugin.Name), message);
            else
                logger.Error(ex, "{0}: {1}", GetPluginNameWithoutNamespace(plugin.Name), message);
        }
    }
}
