/*
 * Starts the IIS application pools named in the JSON parameters and polls each one until it
 * reports Started. Execute blocks on the async body, and the names are stripped of empty entries
 * and duplicates. Pools are handled one after another from one ServerManager. A missing pool is
 * logged and skipped, and a pool that runs past its wait limit is logged while the loop moves on.
 * The result is false only when the name list is empty or an exception is thrown, so timeouts and
 * missing pools still return true.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Dravodor.AutoUpdater.Interface;
using Dravodor.AutoUpdater.Model;
using Microsoft.Web.Administration;
using System.Diagnostics;
namespace Dravodor.AutoUpdater.MainModules
{
    internal class AppPoolStartModule : ModuleAbstract, IAutoUpdaterModule
    {
        public override bool Execute(string jsonParams, string propertyContext = null)
        {
            // propertyContext is ignored, and the calling thread waits until every pool has been
            // started and polled.
            return ExecuteAsync(jsonParams).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        private async Task<bool> ExecuteAsync(string jsonParams)
        {
            var parameters = DeserializeParameters<AppPoolParameterDto>(jsonParams);
            var poolNames = parameters.PoolNames?.Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();
            // A null setting gives 60 s. A value of 30 gives each pool its own 30-second wait,
            // measured from the start request.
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
                        LogInfo("Starting application pool '{0}'...", poolName);
                        if (appPool.State == ObjectState.Started)
                        {
                            LogInfo("Application pool '{0}' is already running.", poolName);
                            continue;
                        }
                        else if (!new[] { ObjectState.Starting, ObjectState.Started }.Contains(appPool.State))
                        {
                            appPool.Start();
                        }

                        var sw = Stopwatch.StartNew();
                        while (appPool.State != ObjectState.Started)
                        {
                            if (sw.Elapsed > timeout)
                            {
                                LogError("Timeout while starting application pool '{0}'. Waited {1} seconds. Current state: {2}", 
                                    poolName, timeout.TotalSeconds, appPool.State);
                                // This ends the wait for this pool only; later pools in the list
                                // are still started.
                                break;
                            }
                            await Task.Delay(500);
                            // Every 500 ms a new ServerManager looks the pool up again, so each
                            // state check uses a fresh lookup. If the pool has disappeared, the
                            // lookup returns null, the next State read throws, and the step
                            // returns false.
                            using (var pollingServerManager = new ServerManager())
                            {
                                appPool = pollingServerManager.ApplicationPools[poolName];
                            }
                        }
                        // False after a timeout, so no success line is logged for that pool.
                        if (appPool.State == ObjectState.Started)
                        {
                            LogInfo("Application pool '{0}' is running.", poolName);
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                LogError(ex, "AppPoolStart: {0}", ex.Message);
                return false;
            }
        }
    }
}
