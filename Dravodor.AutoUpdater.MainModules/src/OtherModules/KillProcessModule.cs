/*
 * Closes named processes as an updater step. Execute reads JSON settings, then KillProcessCmd
 * polls every ten seconds until the processes exit or the wait runs out, and kills those left
 * whose executable path passes an optional filter. Execute returns true in every case, logging
 * only the numeric result.
 */
using Dravodor.AutoUpdater.Interface;
using Dravodor.AutoUpdater.MainModules.OtherModules.DTOs;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace Dravodor.AutoUpdater.MainModules.OtherModules
{
    internal class KillProcessModule : ModuleAbstract, IAutoUpdaterModule
    {
        public override bool Execute(string jsonParams, string propertyContext = null)
        {
            try
            {
                var parameters = DeserializeParameters<KillProcessParametersDto>(jsonParams);

                if (string.IsNullOrEmpty(parameters.ProcessName))
                {
                    LogInfo("Missing required processName!");
                    // A missing name is logged but still reported as success.
                    return true;
                }

                var killProcessResult = KillProcessCmd(parameters.ProcessName, parameters.WaitBeforeKillInSeconds,
                    parameters.LimitNumberOfProcesses, parameters.PathContains);
                LogInfo("Kill result: {0}", killProcessResult);
            }
            catch (Exception ex)
            {
                LogError(ex, "Unable to kill process(es)");
            }

            return true;
        }

        /// <summary>
        /// Returns 1 at the first kill that throws, leaving later processes unkilled; otherwise 0,
        /// including when nothing was killed.
        /// </summary>
        private int KillProcessCmd(string processName, long waitBeforeKillInSeconds, bool limitNumberOfProcesses, string pathContains)
        {
            var stopwatch = Stopwatch.StartNew();

            // initial try

            Process[] processes;

            while (true)
            {
                processes = Process.GetProcessesByName(processName);
                // Example: with 30 seconds it polls at about 0, 10, 20 and 30 s, leaving once no
                // process is found or elapsed time exceeds 30000 ms.
                if (processes.Length == 0 || waitBeforeKillInSeconds == 0 || stopwatch.ElapsedMilliseconds > waitBeforeKillInSeconds * 1000)
                {
                    break;
                }

                // Integer division floors the value, so 25400 ms left logs 25s.
                var timeLeft = (waitBeforeKillInSeconds * 1000 - stopwatch.ElapsedMilliseconds) / 1000;
                LogDebug("Waiting for closing. Time left: {0}s", timeLeft);

                // The delay is always ten seconds, so the real wait can overshoot the configured
                // one by up to ten seconds.
                Task.Delay(10 * 1000).ConfigureAwait(false).GetAwaiter().GetResult();
            }

            // time is up, so let's try once again to get all non closed processes
            if (waitBeforeKillInSeconds > 0)
            {
                processes = Process.GetProcessesByName(processName);
            }

            if (processes.Length == 0)
            {
                return 0;
            }

            // With the limit on, three or more same-named processes return 0 without killing,
            // before any path filtering.
            if (limitNumberOfProcesses && processes.Length >= 3)
            {
                return 0;
            }

            foreach (var process in processes.Where(p => PathContains(p, pathContains)))
            {
                try
                {
                    LogInfo("Killing {0} PID: {1}", processName, process.Id);
                    process.Kill();
                    LogInfo("Killed {0} PID: {1}", processName, process.Id);
                }
                catch (Exception ex)
                {
                    LogError(ex, "Failed to kill {0}, PID {1}", processName, process.Id);
                    return 1;
                }
            }

            return 0;
        }

        private bool PathContains(Process process, string pathContains)
        {
            // A blank filter matches every process.
            if (string.IsNullOrWhiteSpace(pathContains))
            {
                return true;
            }

            try
            {
                // Case-insensitive substring test on the full executable path, e.g. "app\bin"
                // matches "C:\App\Bin\x.exe".
                var result = process.MainModule.FileName.IndexOf(pathContains, StringComparison.InvariantCultureIgnoreCase) >= 0;

                if (!result)
                {
                    LogInfo("Process {0} PID {1} was executed from other location than {2} ({3})",
                        process.ProcessName, process.Id, pathContains, process.MainModule.FileName);
                }

                return result;
            }
            catch (Exception ex)
            {
                LogError(ex, "Unable to check process path, killing process anyway");
                // An unreadable path counts as a match, so the process is still killed.
                return true;
            }


        }
    }
}
