/*
 * Stops the IIS application pools named in the JSON parameters and polls each one until it reports
 * Stopped. Names are stripped of empty entries and duplicates, and each pool waits at most the
 * configured seconds, 60 when unset. A missing pool is logged and skipped. Unlike the start step,
 * a timeout returns false at once, so pools later in the list are neither stopped nor checked. An
 * empty name list or any exception also returns false.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Dravodor.AutoUpdater.Interface;
using Microsoft.Web.Administration;

namespace Dravodor.AutoUpdater.MainModules
{
    internal class AppPoolStopModule : ModuleAbstract, IAutoUpdaterModule
    {
        public override bool Execute(string jsonParams, string propertyContext = null)
        {
            // propertyContext is ignored, and the caller's thread blocks until the async body
            // finishes.
            return ExecuteAsync(jsonParams).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        private async Task<bool> ExecuteAsync(string jsonParams)
        {
            var parameters = DeserializeParameters<AppPoolParameterDto>(jsonParams);
            var poolNames = parameters.PoolNames?.Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();
            // Null gives 60 s; a value of 20 lets each pool wait 20 s after Stop is requested.
            var timeout = TimeSpan.FromSeconds(parameters.AppPoolOperationTimeoutSeconds ?? 60);
            try
            {
                if (poolNames == null || poolNames.Count == 0)
                {
                    LogInfo("No application pools are configured.");
                    return false;
                }

                using (var serverManager = new ServerManager())
                {
                    foreach (var poolName in poolNames)
                    {
                        var appPool = serverManager.ApplicationPools[poolName];
                        if (appPool == null)
                        {
                            LogError("Application pool '{0}' not found", poolName);
                            continue;
                        }

                        LogInfo("Stopping application pool '{0}'...", poolName);
                        if (appPool.State == ObjectState.Stopped)
                        {
                            LogInfo("Application pool '{0}' is already stopped.", poolName);
                            continue;
                        }
                        else if (appPool.State != ObjectState.Stopping)
                        {
                            appPool.Stop();
                        }

                        var sw = System.Diagnostics.Stopwatch.StartNew();
                        while (appPool.State != ObjectState.Stopped)
                        {
                            if (sw.Elapsed > timeout)
                            {
                                LogError("Timeout while stopping application pool '{0}'. Waited {1} seconds. Current state: {2}", 
                                    poolName, timeout.TotalSeconds, appPool.State);
                                // Pools that come after this one in the list are left running and
                                // unchecked.
                                return false;
                            }
                            await Task.Delay(500);
                            // Each poll builds a new ServerManager and looks the pool up again. If
                            // the pool has been removed, the lookup is null and the next State
                            // read throws, which lands in the catch below.
                            using (var pollingServerManager = new ServerManager())
                            {
                                appPool = pollingServerManager.ApplicationPools[poolName];
                            }
                        }
                        // Since a timeout returns early, the loop can only exit with the pool
                        // Stopped.
                        if(appPool.State == ObjectState.Stopped)
                        {
                            LogInfo("Application pool '{0}' is stopped.", poolName);
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                LogError(ex, "AppPoolStop: {0}", ex.Message);
                return false;
            }
        }
    }
}
