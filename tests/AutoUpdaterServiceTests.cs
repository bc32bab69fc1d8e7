/*
 * Runs the service as it is deployed, a separate mono-service process in a fresh temporary folder,
 * fed with procedure JSON built from the MoveStep template. A step's success shows up as
 * app-1.0.0.zip appearing under a folder's out subfolder, and progress shows up in the log files.
 * ServiceFolder prepares the folder, Start launches the process, WaitFor polls files or logs, and
 * Stop, called from finally, kills the process and deletes the folder. The last test calls
 * SetupVariables directly without a service.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Dravodor.AutoUpdater.Interface;
using Xunit;

namespace Dravodor.Tests
{
    /// <summary>
    /// Starts the AutoUpdater service the way it is deployed (mono-service in a folder holding the
    /// exe, the module assemblies, the procedure files and variables.json).
    /// </summary>
    public class AutoUpdaterServiceTests
    {
        /// <summary>
        /// A string.Format template, hence the doubled JSON braces. Formatting with "start" and
        /// "$[var:Start]" moves start/in/app-*.zip to $[var:Start]/out, with paths taken relative
        /// to the service's working folder.
        /// </summary>
        private const string MoveStep = @"{{ ""ModuleName"": ""Dravodor.AutoUpdater.MainModules.MoveFilesModule"", ""Important"": true,
            ""Parameters"": {{ ""TempFolder"": ""{0}/in"", ""TargetFolder"": ""{1}/out"", ""PackagePrefixName"": ""app"" }} }}";

        // Startup moves <startIn>/in to <startOut>/out, the job every 2 s <jobIn>/in to <jobOut>/out.
        private static string Procedure(string startIn, string startOut, string jobIn, string jobOut) =>
            "{ \"Startup\": { \"Steps\": [ " + string.Format(MoveStep, startIn, startOut) + " ] }, \"Jobs\": [ { \"Name\": \"Move\", \"CronExpression\": \"0/2 * * * * ?\", \"Steps\": [ "
            + string.Format(MoveStep, jobIn, jobOut) + " ] } ] }";

        /// <summary>
        /// Copies the binaries and configs next to the tests, writes the three JSON files and
        /// creates start/in, job/in and safe/in, each holding app-1.0.0.zip whose content is the
        /// folder name. The variables argument is only the inside of the Variables object, such as
        /// "\"Safe\": \"safe\"".
        /// </summary>
        private static string ServiceFolder(string variables, string procedure, string failSafe)
        {
            var dir = Path.Combine(Path.GetTempPath(), "au-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Only assemblies, executables, exe configs and NLog.config are copied; other files in
            // the base directory stay behind.
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory)
                         .Where(f => f.EndsWith(".dll") || f.EndsWith(".exe") || f.EndsWith(".exe.config") || f.EndsWith("NLog.config")))
            {
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            }
            File.WriteAllText(Path.Combine(dir, "variables.json"), "{ \"Variables\": { " + variables + " } }");
            File.WriteAllText(Path.Combine(dir, "updateprocedure.json"), procedure);
            File.WriteAllText(Path.Combine(dir, "FailSafeProcedure.json"), failSafe);
            foreach (var folder in new[] { "start", "job", "safe" })
            {
                Directory.CreateDirectory(Path.Combine(dir, folder, "in"));
                File.WriteAllText(Path.Combine(dir, folder, "in", "app-1.0.0.zip"), folder);
            }
            return dir;
        }

        /// <summary>
        /// The lock file goes in the test folder so concurrent services do not share one.
        /// </summary>
        private static Process Start(string dir) =>
            Process.Start(new ProcessStartInfo("mono-service", $"--no-daemon -l:{dir}/service.lock Dravodor.AutoUpdater.WinService.exe")
            {
                WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            });

        /// <summary>
        /// Kills only a process still running, then waits up to 10 s before deleting the folder.
        /// </summary>
        private static void Stop(Process service, string dir)
        {
            if (!service.HasExited) service.Kill();
            service.WaitForExit(10000);
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Polls every 250 ms up to the limit, then evaluates once more so a condition met at the
        /// deadline still counts.
        /// </summary>
        private static bool WaitFor(Func<bool> condition, int seconds = 60)
        {
            var sw = Stopwatch.StartNew();
            while (!condition() && sw.Elapsed.TotalSeconds < seconds) Thread.Sleep(250);
            return condition();
        }

        /// <summary>
        /// Log files are opened with FileShare.ReadWrite because the running service holds them
        /// open; before the logs folder exists the result is empty.
        /// </summary>
        private static string Log(string dir) =>
            Directory.Exists(Path.Combine(dir, "logs"))
                ? string.Concat(Directory.GetFiles(Path.Combine(dir, "logs")).Select(f => { using (var r = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))) return r.ReadToEnd(); }))
                : "";

        private static bool Moved(string dir, string folder) => File.Exists(Path.Combine(dir, folder, "out", "app-1.0.0.zip"));

        [Fact]
        public void Service_runs_startup_steps_then_the_cron_job_and_stops_on_SIGTERM()
        {
            // Start and Job map to start and job, so startup moves start/in to start/out and the
            // two-second cron job moves job/in to job/out. The fail-safe procedure points only at
            // safe, which must stay untouched.
            var dir = ServiceFolder("\"Start\": \"start\", \"Job\": \"job\"", Procedure("start", "$[var:Start]", "job", "$[var:Job]"), Procedure("safe", "safe", "safe", "safe"));
            using (var service = Start(dir))
            {
                try
                {
                    Assert.True(WaitFor(() => Moved(dir, "start") && Moved(dir, "job")), Log(dir));
                    Assert.False(Moved(dir, "safe"));
                    // SIGTERM, then a clean exit within 30 s and the stop message in the log.
                    Process.Start("kill", $"-TERM {service.Id}").WaitForExit();
                    Assert.True(service.WaitForExit(30000), Log(dir));
                    Assert.Contains("AutoUpdater service is stopped", Log(dir));
                }
                finally
                {
                    Stop(service, dir);
                }
            }
        }

        [Theory]
        // The main procedure names a variable variables.json lacks: the fail-safe procedure runs,
        // with its own variables filled in.
        [InlineData("$[var:Safe]", true)]
        // The fail-safe procedure lacks one too: loading fails and is retried later; nothing runs
        // with the placeholder left in (which would move the file to a "$[var:Missing2]" folder).
        [InlineData("$[var:Missing2]", false)]
        public void Missing_variable_switches_to_the_fail_safe_procedure(string failSafeTarget, bool failSafeRuns)
        {
            // Only Safe is defined, so the main procedure's $[var:Missing] cannot be resolved.
            // With $[var:Safe] the fail-safe moves safe/in to safe/out; with $[var:Missing2]
            // nothing may move.
            var dir = ServiceFolder("\"Safe\": \"safe\"", Procedure("start", "$[var:Missing]", "job", "job"), Procedure("safe", failSafeTarget, "safe", "safe"));
            using (var service = Start(dir))
            {
                try
                {
                    // The line awaited is startup finishing when the fail-safe runs, the retry
                    // wait when it cannot load.
                    var expected = failSafeRuns ? "Executing startup procedure - stop" : "Waiting for next try";
                    Assert.True(WaitFor(() => Log(dir).Contains(expected)), Log(dir));
                    Assert.Equal(failSafeRuns, Moved(dir, "safe"));
                    Assert.False(Moved(dir, "start") || Moved(dir, "job"));
                    // A placeholder used literally would have created this folder.
                    Assert.False(Directory.Exists(Path.Combine(dir, "$[var:Missing2]")));
                }
                finally
                {
                    Stop(service, dir);
                }
            }
        }

        [Theory]
        // A second job named "Move": scheduling the jobs fails after the startup steps ran.
        [InlineData(false, "Job scheduler failed to start")]
        // ActiveMQ on with no broker on the port: building the service's container fails.
        [InlineData(true, "Startup failed")]
        public void A_startup_or_scheduling_error_is_logged_and_the_service_runs_on_until_SIGTERM(bool activeMq, string logged)
        {
            // Every folder maps to itself, so the moves themselves cannot fail.
            var procedure = Procedure("start", "start", "job", "job");
            // For the scheduling case a second job named "Move", with no steps, is inserted at the
            // head of the Jobs list next to the existing one.
            var dir = ServiceFolder("", activeMq ? procedure : procedure.Replace("\"Jobs\": [ ", "\"Jobs\": [ { \"Name\": \"Move\", \"CronExpression\": \"0 0 0 * * ?\", \"Steps\": [] }, "),
                Procedure("safe", "safe", "safe", "safe"));
            var config = Path.Combine(dir, "Dravodor.AutoUpdater.WinService.exe.config");
            // The ActiveMQ case turns the bus on and points it at port 1, where no broker listens.
            if (activeMq) File.WriteAllText(config, File.ReadAllText(config).Replace("enable=\"false\"", "enable=\"true\"").Replace(":61616", ":1"));
            using (var service = Start(dir))
            {
                try
                {
                    Assert.True(WaitFor(() => Log(dir).Contains(logged)), Log(dir));
                    // Still running 2 s after the error was logged.
                    Assert.False(service.WaitForExit(2000), Log(dir));
                    Process.Start("kill", $"-TERM {service.Id}").WaitForExit();
                    Assert.True(service.WaitForExit(30000), Log(dir));
                    // The service exits with code 0 after SIGTERM even though startup or
                    // scheduling failed.
                    Assert.Equal(0, service.ExitCode);
                }
                finally
                {
                    Stop(service, dir);
                }
            }
        }

        [Theory]
        // ProgramW6432 and programdata do not exist here: the token becomes an empty string.
        [InlineData("{programfilesx64}/App", "/App")]
        [InlineData("{PROGRAMDATA}/Data/{date}", "/Data/DATE")]
        public void SetupVariables_replaces_a_missing_environment_variable_with_nothing(string value, string expected)
        {
            // Precondition: neither variable may be set here, or the expected values would not
            // hold.
            Assert.Null(Environment.GetEnvironmentVariable("ProgramW6432") ?? Environment.GetEnvironmentVariable("programdata"));
            // DATE in the expected value becomes today's date as yyyyMMdd, so
            // "{PROGRAMDATA}/Data/{date}" must give "/Data/" followed by eight digits; the
            // upper-case token is expected to resolve like the lower-case variable.
            Assert.Equal(expected.Replace("DATE", DateTime.Now.ToString("yyyyMMdd")), ModuleAbstract.SetupVariables(value));
        }
    }
}
