/*
 * Runs plugins on request, discovers them on disk and gets them authorized for each instance.
 * ScanPlugins must run first: it fills the discovered-plugin list and builds the Autofac container
 * that AuthorizePlugins and RunPlugin resolve from. AuthorizePlugins initializes each unregistered
 * plugin for an instance, then sends the whole registered set for that instance to the central
 * service. Execute waits for a plugin to be registered, reports Started, runs it through RunPlugin
 * by interface version, then confirms the instruction and reports the final state. All runs share
 * one cancellation source, which CancelAllPluginJobs trips.
 */
using Autofac;
using Autofac.Builder;
using Dravodor.VarastoStore.Model.Infrastructure;
using Dravodor.VarastoStore.Model.PluginManagement.DTOs;
using Dravodor.VarastoStore.PluginInterface;
using Newtonsoft.Json;
using NLog;
using Polly;
using Polly.Retry;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Dravodor.VarastoStore.Model
{
    public partial class VarastoPluginHostService : IVarastoPluginHostService, IVarastoHost, IDisposable
    {
        /// <summary>
        /// The plugin is dynamic, so any object with a Name property works; the logged name is
        /// passed through GetPluginNameWithoutNamespace.
        /// </summary>
        public void LogError(dynamic plugin, string message, Exception ex = null)
        {
            if (ex == null)
                logger.Error("{0}: {1}", GetPluginNameWithoutNamespace(plugin.Name), message);
            else
                logger.Error(ex, "{0}: {1}", GetPluginNameWithoutNamespace(plugin.Name), message);
        }
        public string GetEnvironmentName()
        {
            return varastoConfigManager.ConnectorSettings.Environment;
        }

        /// <summary>
        /// A plugin that is still unregistered after all retries only produces a warning: no state
        /// is reported and no instruction confirmation is sent.
        /// </summary>
        public async Task Execute(string pluginName, string parameters, string instanceName, Guid? instructionId = null)
        {
            // Retry policy: trzykrotne oczekiwanie z 10s przerwą. 
            AsyncRetryPolicy<bool> retryPolicy = Policy.HandleResult<bool>(false).WaitAndRetryAsync(3,
                _ => TimeSpan.FromSeconds(10), (result, timeSpan, context) =>
                {
                    logger.Warn("{0}: Plugin {1} failed. Waiting {2} before next retry. Error: NOT REGISTERED", instanceName, pluginName, timeSpan);
                });

            try
            {
                logger.Info("{0}: Plugin job {1} - start", instanceName, pluginName);

                // IsRegistered is checked up to four times: once, then after each of three
                // 10-second waits, so a missing plugin delays this call by about 30 seconds.
                bool registeredAndReadyToRun = await retryPolicy.ExecuteAsync(() => Task.FromResult(registeredPlugins.IsRegistered(instanceName, pluginName))).ConfigureAwait(false);

                if (registeredAndReadyToRun)
                {
                    PluginInfo pluginInfo = registeredPlugins.GetPluginInfo(instanceName, pluginName);
                    Type interfaceType = pluginInfo.InterfaceType;

                    // Started is reported only after the plugin is confirmed registered. If
                    // RunPlugin then throws, the catch block below reports ExecutionError.
                    await varastoMediatorService.ReportPluginState(new PluginStateRequest(new PluginLogDto(pluginName, PluginState.Started, null), instanceName)).ConfigureAwait(false);

                    PluginExecutionResult pluginResult = await RunPlugin(pluginName, parameters, instanceName, pluginInfo, interfaceType).ConfigureAwait(false);

                    // Confirmations are sent only for runs started by an instruction. A plain run
                    // with a null instructionId only reports its state.
                    if (pluginResult.Success && instructionId != null)
                    {
                        SendConfirmation(new ConfirmInstructionDTO(instructionId.Value, InstructionStatus.CompletedJob), instanceName);
                    }
                    else if (!pluginResult.Success && instructionId != null)
                    {
                        SendConfirmation(new ConfirmInstructionDTO(instructionId.Value, InstructionStatus.Error, pluginResult.LastError), instanceName);
                    }

                    //Changing state from Running to Stopped - only when success
                    if (pluginResult.Success)
                    {
                        await varastoMediatorService.ReportPluginState(new PluginStateRequest(new PluginLogDto(pluginName, PluginState.Stopped, null), instanceName)).ConfigureAwait(false);
                    }
                    else
                    {
                        // V4 plugins expose no error text, so RunPlugin leaves LastError null for
                        // them, and a fixed message pointing to the log is reported instead.
                        if (interfaceType == typeof(IVarastoPlugin))
                        {
                            await varastoMediatorService.ReportPluginState(new PluginStateRequest(new PluginLogDto(pluginName, PluginState.ExecutionError, "Brak danych - stara wersja interfejsu - szczegóły w logu"), instanceName)).ConfigureAwait(false);
                        }
                        else
                        {
                            await varastoMediatorService.ReportPluginState(new PluginStateRequest(new PluginLogDto(pluginName, PluginState.ExecutionError, pluginResult.LastError), instanceName)).ConfigureAwait(false);
                        }
                    }
                }
                else
                {
                    logger.Warn("{0}: Plugin {1} not registered", instanceName, pluginName);
                }
            }
            catch (Exception ex)
            {
                // The state report carries the exception message through Truncate(200). The
                // confirmation below carries the full message.
                await varastoMediatorService.ReportPluginState(new PluginStateRequest(new PluginLogDto(pluginName, PluginState.ExecutionError, ex.Message.Truncate(200)), instanceName)).ConfigureAwait(false);
                logger.Error(ex, "{0}: Error during plugin execution: {1}", instanceName, pluginName);
                if (instructionId != null)
                {
                    SendConfirmation(new ConfirmInstructionDTO(instructionId.Value, InstructionStatus.Error, ex.Message), instanceName);
                }
            }
            finally
            {
                logger.Info("{0}: Plugin job {1} - stop", instanceName, pluginName);
            }
        }

        /// <summary>
        /// Picks the calling convention by the interface recorded at scan time. If interfaceType
        /// matches neither branch, nothing runs and the result is success with a null error.
        /// </summary>
        private async Task<PluginExecutionResult> RunPlugin(string pluginName, string parameters, string instanceName, PluginInfo pluginInfo, Type interfaceType)
        {
            bool pluginExecutionCorrect = true;
            string errorMessage = null;

            // Each run uses a new lifetime scope. Because plugins are registered
            // InstancePerLifetimeScope, each run gets a fresh instance, and the scope disposes it
            // afterwards.
            if (interfaceType == typeof(IVarastoPlugin)) // V4
            {
                try
                {
                    using (ILifetimeScope pluginInstanceScope = pluginContainer.BeginLifetimeScope())
                    {
                        //Resolve plugin instance 
                        IVarastoPlugin plugin = pluginInstanceScope.Resolve(pluginInfo.PluginType) as IVarastoPlugin;
                        // Host must be set before Initialize so the plugin can call back into this
                        // service, for example LogError or GetEnvironmentName.
                        plugin.Host = this;
                        plugin.Initialize(instanceName);

                        //Run plugin job
                        if (pluginInfo.AuthInfo.ConnectionStringAllowed)
                        {
                            // The instance's connection string is handed over only when the
                            // plugin's authorization allows it. Otherwise the plugin gets null.
                            pluginExecutionCorrect = plugin.Execute(dbInstanceProviderService.GetConnectionString(instanceName), parameters, pluginCancellationTokenSource.Token);
                        }
                        else
                        {
                            pluginExecutionCorrect = plugin.Execute(null, parameters, pluginCancellationTokenSource.Token);
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Error during plugin exection (v4)");
                    // The exception is logged here with the interface version, then rethrown so
                    // Execute reports ExecutionError and confirms the instruction as Error.
                    throw;
                }
            }
            else if (interfaceType == typeof(IVarastoPluginV5)) //V5
            {
                try
                {
                    using (ILifetimeScope pluginInstanceScope = pluginContainer.BeginLifetimeScope())
                    {
                        //Resolve plugin instance 
                        Type type = pluginInfo.PluginType;
                        IVarastoPluginV5 plugin = pluginInstanceScope.Resolve(type) as IVarastoPluginV5;

                        //Add parameter injection -> bazowe parametry pluginu + przekazane + wstrzyknięte InstanceName
                        IList<Parameter> pluginDefinedParams = plugin.GetParameters();
                        // Parameters are prepared from the plugin's own definitions before
                        // Initialize runs. GetParameters must therefore work on a freshly
                        // resolved, uninitialized instance.
                        IList<Parameter> preparedParameters = PreparePluginParameters(pluginName, parameters, instanceName, pluginDefinedParams);

                        plugin.Host = this;
                        plugin.Initialize(instanceName);

                        //Run plugin job
                        if (pluginInfo.AuthInfo.ConnectionStringAllowed)
                        {
                            pluginExecutionCorrect = await plugin.Execute(dbInstanceProviderService.GetConnectionString(instanceName), preparedParameters, pluginCancellationTokenSource.Token).ConfigureAwait(false);
                        }
                        else
                        {
                            pluginExecutionCorrect = await plugin.Execute(null, preparedParameters, pluginCancellationTokenSource.Token).ConfigureAwait(false);
                        }

                        // Read after Execute finishes so it holds this run's error. It is the text
                        // Execute reports and sends in the confirmation.
                        errorMessage = plugin.LastErrorMessage;
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Error during plugin exection (v5)");
                    throw;
                }
            }
            return new PluginExecutionResult(pluginExecutionCorrect, errorMessage);
        }

        /// <summary>
        /// Starts from the configured parameter list and overwrites values. Remote keys with no
        /// matching configured parameter are dropped, and names are compared case-sensitively.
        /// Example: configured Code (String) and Count (non-String), remote
        /// {"Code":"A1","Count":5,"X":1}. Code becomes "A1", Count keeps its configured value, X is
        /// ignored.
        /// </summary>
        private IList<Parameter> PreparePluginParameters(string pluginName, string parameters, string instanceName, IList<Parameter> pluginParameters)
        {
            // If no configuration is found, the list is empty, so no remote value can be applied.
            IList<Parameter> preparedParameters = GetPluginParametersConfig(instanceName, pluginName, pluginParameters) ?? new List<Parameter>();

            // add values passed in remote call: parameters
            Dictionary<string, object> remoteParameters = DeserializeRemoteParameters(parameters);
            foreach (KeyValuePair<string, object> remoteParameter in remoteParameters)
            {
                Parameter predefinedParameter = preparedParameters.FirstOrDefault(p => p.Name == remoteParameter.Key);
                if (predefinedParameter != null && predefinedParameter.ValueType == ParameterValueType.String)
                {
                    // Invariant culture keeps numbers culture-neutral: a JSON 1.5 becomes "1.5"
                    // whatever the host locale is.
                    predefinedParameter.Value = Convert.ToString(remoteParameter.Value, CultureInfo.InvariantCulture);
                }
            }
            // add required by standard InstanceName - if predefined in configuration
            Parameter instanceNameParameter = preparedParameters.FirstOrDefault(p => p.Name == "InstanceName");
            if (instanceNameParameter != null)
            {
                instanceNameParameter.Value = instanceName;
            }
            return preparedParameters;
        }

        /// <summary>
        /// Never returns null and never throws. Blank input, a JSON null, and input that is not a
        /// JSON object, such as an array or malformed text, all yield an empty dictionary; the
        /// failures are logged.
        /// </summary>
        private Dictionary<string, object> DeserializeRemoteParameters(string parameters)
        {
            if (string.IsNullOrWhiteSpace(parameters)) return new Dictionary<string, object>();
            try
            {
                // A JSON literal null deserializes to a null dictionary, which counts as empty.
                Dictionary<string, object> result = JsonConvert.DeserializeObject<Dictionary<string, object>>(parameters);
                return result ?? new Dictionary<string, object>();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Deserializing parameters failed");
            }
            return new Dictionary<string, object>();
        }

        public void ScanPlugins()
        {
            // The lock keeps concurrent calls from scanning at the same time. Once any plugin has
            // been discovered, later calls return without rescanning.
            lock (lockScanning)
            {
                if (plugins.Any())
                {
                    logger.Info("Plugins already scanned.");
                    return;
                }

                try
                {
                    string pluginFolder = "plugins"; // relative folder location

                    string FolderToScan = Path.Combine(Directory.GetCurrentDirectory(), pluginFolder);
                    logger.Debug("Plugin folder: {FolderToScan}", FolderToScan);

                    if (!Directory.Exists(FolderToScan))
                    {
                        logger.Info("No plugins folder found.");
                        // Returning here skips the container build, so pluginContainer is not
                        // assigned by this call.
                        return;
                    }
                    logger.Info("Plugin scanning folder: {0}", FolderToScan);

                    // Only direct subfolders of the plugins folder are scanned, not nested ones.
                    // Each must hold the interface assembly to be considered.
                    foreach (string folder in Directory.GetDirectories(FolderToScan))
                    {
                        logger.Info("Subfolder {0}", folder);
                        if (IsFolderContainingPluginInterfaceDll(folder))
                        {
                            foreach (string fileName in Directory.GetFiles(folder, "Dravodor.*.dll"))
                            {
                                AddScannedPlugins(fileName);
                            }
                        }
                    }
                    // The container is built once, after every subfolder is processed, so every
                    // type registered by AddScannedPlugins is resolvable from it.
                    pluginContainer = pluginContainerBuilder.Build();
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Błąd podczas skanowania pluginów");
                }
            }

        }

        /// <summary>
        /// Runs in two phases. First, each discovered but unregistered plugin is initialized for
        /// the instance. Then every plugin registered for the instance is sent for authorization.
        /// Errors in the first phase are per plugin; any other error ends the call with only a log
        /// entry.
        /// </summary>
        public void AuthorizePlugins(string instanceName)
        {
            try
            {
                foreach (PluginDiscoverInfo discoveredPlugin in plugins)
                {
                    if (!registeredPlugins.IsRegistered(instanceName, discoveredPlugin.PluginName))
                    {
                        logger.Info("({InstanceName}) New plugin {PluginName} is ready to be registered. Waiting for Register() call", instanceName, discoveredPlugin.PluginName);

                        try
                        {
                            using (ILifetimeScope pluginInstanceScope = pluginContainer.BeginLifetimeScope())
                            {
                                // Resolved as dynamic because the plugin may implement either
                                // interface version; both expose Host and a bool-returning
                                // Initialize used here.
                                dynamic plugin = pluginInstanceScope.Resolve(discoveredPlugin.PluginType);
                                plugin.Host = this;
                                // A failed or throwing Initialize removes any entry under this
                                // plugin name, so it is left out of the authorization list below.
                                if (!plugin.Initialize(instanceName))
                                {
                                    registeredPlugins.RemoveIfExists(instanceName, discoveredPlugin.PluginName);
                                    logger.Warn("Plugin {PluginName} reported initialize failure", discoveredPlugin.PluginName);
                                }
                            }
                            // Skips the "already registered" warning that follows, which is
                            // reached only for plugins registered before this call.
                            continue;
                        }
                        catch (Exception ex)
                        {
                            registeredPlugins.RemoveIfExists(instanceName, discoveredPlugin.PluginName);
                            logger.Error(ex, "Plugin {PluginName} load failed (Exception)", discoveredPlugin.PluginName);
                            continue;
                        }
                    }
                    logger.Warn("Plugin {PluginName} was already registered. ", discoveredPlugin.PluginName);
                }

                List<PluginAuthorizationRequestDto> dtoList = registeredPlugins.GetAll(instanceName).ToList().ConvertAll(p => new PluginAuthorizationRequestDto(p.Name, p.AuthKey, p.Version, p.InterfaceVersion));

                // Blocks on the asynchronous central-service call. A null response or list leaves
                // every plugin's authorization unchanged.
                PluginAuthorizationResponseDto response = varastoCentralServiceFactory.GetService(instanceName).GetPluginAuthorizationData(dtoList).GetAwaiter().GetResult();
                if (response?.List != null)
                {
                    foreach (PluginAuthorizationResponseDetailsDto pluginAuthorizationDto in response.List)
                    {
                        registeredPlugins.UpdatePluginAuthorization(instanceName, pluginAuthorizationDto);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Nieoczekiwany błąd autoryzacji pluginów!");
            }
        }

        private bool IsFolderContainingPluginInterfaceDll(string folder)
        {
            if (!File.Exists(Path.Combine(folder, interfaceDllFileName)))
            {
                logger.Info("The folder {Folder} does not contain {InterfaceDllFileName} file", folder, interfaceDllFileName);
                return false;
            }
            return true;
        }

        /// <summary>
        /// interfaceName and pluginName live outside the try so the catch log shows the last
        /// interface and plugin reached. Any failure abandons the rest of this file.
        /// </summary>
        private void AddScannedPlugins(string fileName)
        {
            string interfaceName = string.Empty;
            string pluginName = string.Empty;
            try
            {
                // ignores interface definition assembly
                if (fileName.EndsWith(interfaceDllFileName, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                logger.Info("Scanning file: {FileName}", fileName);

                Assembly assembly = Assembly.Load(AssemblyName.GetAssemblyName(fileName));
                if (assembly != null)
                {
                    // A plugin's name is taken at its first match in this list's order. A class
                    // implementing more than one interface is recorded under the first interface
                    // matched, because later matches find its name already present.
                    foreach (Type type in VarastoPluginInterfaceVersionType.VarastoPluginInterfaceType)
                    {
                        interfaceName = type.Name;

                        IEnumerable<Type> pluginTypes = assembly.GetTypes().Where(p => type.IsAssignableFrom(p) && p.IsClass && !p.IsAbstract);
                        logger.Debug("Found {0} plugin implementation for {1}", pluginTypes.Count(), type);

                        foreach (Type pluginType in pluginTypes)
                        {
                            logger.Debug("Processing {0} plugin", pluginType.Name);

                            // Needs a public parameterless constructor only to read Name. This
                            // throwaway instance is separate from the ones the container later
                            // resolves.
                            object pluginInstance = Activator.CreateInstance(pluginType);
                            pluginName = pluginType.GetProperty("Name").GetValue(pluginInstance) as string;

                            // Duplicate names are skipped, so the first class found under a name
                            // wins across all files and folders. Blank names are never registered.
                            if (!string.IsNullOrWhiteSpace(pluginName) && !plugins.Exists(p => p.PluginName == pluginName))
                            {
                                plugins.Add(new PluginDiscoverInfo(pluginName, pluginType, type));
                                // Registered as itself, not as an interface, which is why callers
                                // resolve by the concrete PluginType.
                                pluginContainerBuilder.RegisterType(pluginType).AsSelf().InstancePerLifetimeScope();
                            }
                        }
                    }
                    logger.Debug("Total plugins found: {PluginsCount}", plugins.Count);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Plugin {PluginName} with interface {InterfaceName} load exception", pluginName, interfaceName);
            }
        }

        private void SendConfirmation(ConfirmInstructionDTO confirmation, string instanceName)
        {
            // The single confirmation is wrapped in a one-element array for the mediator's batch
            // request.
            if (confirmation == null) throw new ArgumentNullException(nameof(confirmation));
            ConfirmInstructionRequest confirmInstruction = new ConfirmInstructionRequest(new[] { confirmation }, instanceName);
            varastoMediatorService.SendConfirmInstructions(confirmInstruction);
        }

        public void CancelAllPluginJobs()
        {
            // Every run receives this source's token, so cancelling signals all running plugin
            // jobs at once.
            pluginCancellationTokenSource.Cancel();
        }
    }
}
