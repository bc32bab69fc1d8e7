/*
 * Connects plugins to a central service and records which plugins each instance has registered.
 * The constructor links request handlers into one chain, each built with the same logger and
 * central service factory, and keeps its head in dispatcherChain. Register validates a plugin and
 * returns early if the instance already has a plugin of that name. Otherwise it adds a PluginInfo
 * to the shared registry, holding the plugin's type, name, auth key, assembly version and
 * interface data.
 */
using Autofac;
using Dravodor.VarastoStore.Model.Infrastructure;
using Dravodor.VarastoStore.PluginInterface;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using Quartz;
using RestSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace Dravodor.VarastoStore.Model
{
    public partial class VarastoPluginHostService : IVarastoPluginHostService, IVarastoHost, IDisposable
    {
        private readonly IInstanceRegisteredPlugins registeredPlugins;
        private readonly ILogger logger;
        private readonly IServiceFactory<IVarastoCentralService> varastoCentralServiceFactory;
        private readonly IDbInstanceProviderService dbInstanceProviderService;
        private readonly IVarastoMediatorService varastoMediatorService;
        private readonly IVarastoConfigManager varastoConfigManager;
        private readonly CancellationTokenSource pluginCancellationTokenSource;
        /// <summary>
        /// Head of the handler chain; it is assigned once, during construction, to the first
        /// handler in the priority array.
        /// </summary>
        private readonly DispatcherHandlerAbstract dispatcherChain;
        private readonly ContainerBuilder pluginContainerBuilder;
        private IContainer pluginContainer;

        /// <summary>
        /// Looked up in the directory of each registering plugin's assembly, not in the host's own
        /// directory.
        /// </summary>
        private const string interfaceDllFileName = "Dravodor.VarastoStore.PluginInterface.dll";

        private readonly List<PluginDiscoverInfo> plugins = new List<PluginDiscoverInfo>();
        private readonly object lockScanning = new object();

        public VarastoPluginHostService(
            IServiceFactory<IVarastoCentralService> varastoCentralServiceFactory,
            IVarastoMediatorService varastoMediatorService,
            IDbInstanceProviderService dbInstanceProviderService,
            IInstanceRegisteredPlugins registeredPlugins,
            IVarastoConfigManager varastoConfigManager,
            ILogger logger)
        {
            this.logger = logger;
            this.varastoCentralServiceFactory = varastoCentralServiceFactory;
            this.dbInstanceProviderService = dbInstanceProviderService;
            this.varastoMediatorService = varastoMediatorService;
            this.registeredPlugins = registeredPlugins;
            this.varastoConfigManager = varastoConfigManager;
            pluginCancellationTokenSource = new CancellationTokenSource();

            var sendGetZipHandler = new SendGetZipToCentralHandler(logger, varastoCentralServiceFactory);
            var sendPostZipHandler = new SendPostZipToCentralHandler(logger, varastoCentralServiceFactory);
            DispatcherHandlerAbstract genericGet = new GenericGetRequestHandler(logger, varastoCentralServiceFactory);
            DispatcherHandlerAbstract genericPost = new GenericPostRequestHandler(logger, varastoCentralServiceFactory);
            DispatcherHandlerAbstract genericPatch = new GenericPatchRequestHandler(logger, varastoCentralServiceFactory);
            DispatcherHandlerAbstract genericPut = new GenericPutRequestHandler(logger, varastoCentralServiceFactory);
            DispatcherHandlerAbstract genericDelete = new GenericDeleteRequestHandler(logger, varastoCentralServiceFactory);
            // Order sets dispatch priority: a request is offered to the zip handlers first, then
            // post, get, patch, put and delete, each passing on what it does not handle.
            var chains = new DispatcherHandlerAbstract[] { sendGetZipHandler, sendPostZipHandler, genericPost, genericGet, genericPatch, genericPut, genericDelete };

            // Tracks the tail so each handler is linked after the previous one; with the seven
            // handlers below, the head is sendGetZipHandler and genericDelete is linked last.
            DispatcherHandlerAbstract current = null;
            foreach (var handler in chains)
            {
                // The head is null only on the first pass, so this branch runs once and every
                // later handler goes through SetupNext.
                if (dispatcherChain == null)
                {
                    dispatcherChain = handler;
                    current = handler;
                    continue;
                }

                current.SetupNext(handler);
                current = handler;
            }

            pluginContainerBuilder = new ContainerBuilder();
        }

        /// <summary>
        /// Returns true both for a new registration and for a plugin already known to the instance;
        /// a repeat call changes nothing, so a different authKey on that call is not stored.
        /// </summary>
        public bool Register(IVarastoPlugin plugin, string authKey, string instanceName)
        {
            // A null plugin or a blank name throws, because the name is half of the registry key
            // checked below.
            if (plugin == null || string.IsNullOrWhiteSpace(plugin.Name))
            {
                throw new ArgumentException("Could not load plugin");
            }

            if (registeredPlugins.IsRegistered(instanceName, plugin.Name))
            {
                return true;
            }

            // This is the assembly version of the plugin itself, stored as a string in PluginInfo
            // next to the interface version.
            Version vers = plugin.GetType().Assembly.GetName().Version;
            // Reads the interface library's version from the file beside the plugin's own
            // assembly, which records the interface version the plugin was shipped with rather
            // than the one the host loaded; with no such file there is no version.
            string ifPath = Path.Combine(Path.GetDirectoryName(plugin.GetType().Assembly.Location), interfaceDllFileName);
            // AssemblyName.GetAssemblyName reads the version from the file's metadata without
            // loading that copy of the interface library.
            Version ifVers = File.Exists(ifPath) ? AssemblyName.GetAssemblyName(ifPath).Version : null;

            string ifaceVersion = null;
            if (ifVers != null)
            {
                ifaceVersion = ifVers.ToString();
            }

            var pluginType = plugin.GetType();
            var pluginInterfaceType = GetInterfaceType(pluginType);

            // The entry is stored under instanceName, so the same plugin can be registered
            // separately for each instance.
            registeredPlugins.Add(
                instanceName,
                new PluginInfo(pluginType, plugin.Name, authKey, vers.ToString(), pluginInterfaceType, ifaceVersion, null));

            logger.Info("{0}: Plugin {1} registered", instanceName, plugin.Name);

            return true;
        }
    }
}
