/*
 * Checks that the AutoUpdater service handles update events arriving through an ActiveMQ broker
 * and publishes a result event for each. A class fixture starts one broker on a free port through
 * a repository script and kills it after the class; both tests reach the broker through its Port.
 * The first test copies the built service into a temporary folder, points its config at the
 * broker, runs it under mono-service, then publishes two events on a topic and waits for each
 * result. The second test builds the procedure service in-process with a file-moving module and
 * checks the failed result and whether the fallback steps ran.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Apache.NMS;
using Apache.NMS.ActiveMQ;
using Dravodor.AutoUpdater.Model;
using Dravodor.AutoUpdater.Model.Entities;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Dravodor.Tests
{
    /// <summary>Debian's ActiveMQ broker, started by .ci/activemq-start on a free local port.</summary>
    public sealed class ActiveMqBrokerFixture : IDisposable
    {
        /// <summary>
        /// Computed once when the type loads; used for the start script and, in the events test,
        /// for locating the service's build output.
        /// </summary>
        public static readonly string RepoRoot = FindRepoRoot();
        /// <summary>
        /// Both the broker and every client in the tests use this port, so the service config and
        /// the connection URIs are built from it.
        /// </summary>
        public readonly int Port;
        /// <summary>
        /// The process id printed by the start script; Dispose kills this process, not the bash
        /// process that launched it.
        /// </summary>
        readonly int pid;
        /// <summary>
        /// The broker's data folder, named after the port and deleted in Dispose.
        /// </summary>
        readonly string dir;

        public ActiveMqBrokerFixture()
        {
            // Binding port 0 on loopback makes the OS pick a free port; the listener is stopped at
            // once so the broker can bind it. If the OS hands out 40123, the broker runs there
            // with its data in activemq-test-40123 under the temp folder.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            dir = Path.Combine(Path.GetTempPath(), "activemq-test-" + Port);
            // Port and data folder go to the script as arguments, the paths quoted so spaces
            // survive.
            var start = Process.Start(new ProcessStartInfo("bash", $"\"{RepoRoot}/.ci/activemq-start\" {Port} \"{dir}\"")
            { UseShellExecute = false, RedirectStandardOutput = true });
            // Reading stdout to its end before WaitForExit keeps a full output pipe from blocking
            // the script.
            var output = start.StandardOutput.ReadToEnd();
            start.WaitForExit();
            // A nonzero exit fails the fixture and with it every test in the class.
            Assert.True(start.ExitCode == 0, "ActiveMQ did not start");
            // The trimmed output must be only the broker's process id; anything else makes
            // int.Parse throw.
            pid = int.Parse(output.Trim());
        }

        /// <summary>
        /// Walks up from the test binaries one folder at a time until one holds Backend.sln.
        /// TrimEnd('/') is needed because BaseDirectory ends in a slash, and GetDirectoryName of
        /// "a/b/" gives "a/b", which would not move up.
        /// </summary>
        static string FindRepoRoot()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Backend.sln")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            return dir;
        }

        public void Dispose()
        {
            // Waits up to 10 s after Kill so the broker has let go of its files before the data
            // folder is deleted.
            var broker = Process.GetProcessById(pid);
            broker.Kill();
            broker.WaitForExit(10000);
            Directory.Delete(dir, true);
        }
    }

    /// <summary>
    /// The class fixture is created before the first test and disposed after the last, so both
    /// tests share one broker.
    /// </summary>
    public class AutoUpdaterEventsTests : IClassFixture<ActiveMqBrokerFixture>
    {
        readonly ActiveMqBrokerFixture broker;
        public AutoUpdaterEventsTests(ActiveMqBrokerFixture broker) => this.broker = broker;

        /// <summary>
        /// The service comes from the build output of the same configuration as the tests: with a
        /// base directory of .../bin/Debug/net48/, the parent folder name is Debug, so the files
        /// are copied from the WinService project's bin/Debug/net48.
        /// </summary>
        [Fact]
        public void Events_from_the_broker_run_their_steps_in_the_started_service_and_publish_the_result()
        {
            // The built service (shipped procedure and settings) in a folder of its own, ActiveMQ on.
            var built = Path.Combine(ActiveMqBrokerFixture.RepoRoot, "Dravodor.AutoUpdater.WinService/bin",
                Path.GetFileName(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'))), "net48");
            // A GUID-named folder keeps runs from sharing files.
            var dir = Path.Combine(Path.GetTempPath(), "au-events-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (var file in Directory.GetFiles(built))
            {
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            }
            var exeConfig = Path.Combine(dir, "Dravodor.AutoUpdater.WinService.exe.config");
            // Replace changes every enable="false" in the config to true and moves the default
            // broker address to the fixture's port; both only take effect if the shipped config
            // holds these exact strings.
            File.WriteAllText(exeConfig, File.ReadAllText(exeConfig).Replace("enable=\"false\"", "enable=\"true\"")
                .Replace("tcp://127.0.0.1:61616", "tcp://127.0.0.1:" + broker.Port));
            // The packages the shipped procedure is expected to move; the last asserts look for
            // them under work/database and work/webapi.
            Directory.CreateDirectory(Path.Combine(dir, "work/incoming"));
            File.WriteAllText(Path.Combine(dir, "work/incoming/database-1.0.0.zip"), "db");
            File.WriteAllText(Path.Combine(dir, "work/incoming/webapi-1.0.0.zip"), "web");

            // Collects the service's stdout line by line so the test can block until a given line
            // arrives.
            var log = new BlockingCollection<string>();
            // --no-daemon keeps the service in the foreground so its output can be read and its
            // process id is the one signalled later; -l puts the lock file in the test folder.
            var service = Process.Start(new ProcessStartInfo("mono-service", $"--no-daemon -l:{dir}/au.lock Dravodor.AutoUpdater.WinService.exe")
            { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true });
            service.OutputDataReceived += (s, e) => { if (e.Data != null) log.Add(e.Data); };
            service.BeginOutputReadLine();
            using (var connection = new ConnectionFactory("activemq:tcp://127.0.0.1:" + broker.Port).CreateConnection(null, null))
            {
                try
                {
                    // Each line is taken as it arrives and Any stops at the first match; the token
                    // cancels the wait after 60 s, which ends the test with an error.
                    Assert.True(log.GetConsumingEnumerable(new System.Threading.CancellationTokenSource(60000).Token)
                        .Any(line => line.Contains("Job scheduler started")), "service did not start");
                    // The subscription is made before connection.Start, since delivery to
                    // subscribers begins only once the connection is started.
                    var bus = new ActiveMqMessageBus(connection.CreateSession(AcknowledgementMode.AutoAcknowledge), "AutoUpdater", new JsonMessageSerializer());
                    var results = new BlockingCollection<UpdateDatabaseResultEvent>();
                    bus.Subscribe<UpdateDatabaseResultEvent>(DestinationType.Topic, results.Add);
                    connection.Start();

                    // Events go out one at a time, each result awaited up to 30 s before the next
                    // is published, so first and second match their events in order.
                    bus.Publish(DestinationType.Topic, new UpdateDatabaseEvent());
                    Assert.True(results.TryTake(out var first, 30000), "no result of UpdateDatabaseEvent");
                    bus.Publish(DestinationType.Topic, new UpdateWebApiEvent());
                    Assert.True(results.TryTake(out var second, 30000), "no result of UpdateWebApiEvent");

                    // Both results arrive as UpdateDatabaseResultEvent and are told apart by
                    // EventName.
                    Assert.Equal(("UpdateDatabaseEvent", true), (first.EventName, first.Success));
                    Assert.Equal(("UpdateWebApiEvent", true), (second.EventName, second.Success));
                    Assert.True(File.Exists(Path.Combine(dir, "work/database/database-1.0.0.zip")));
                    Assert.True(File.Exists(Path.Combine(dir, "work/webapi/webapi-1.0.0.zip")));
                }
                finally
                {
                    // SIGTERM first so the service can stop on its own; Kill only if it has not
                    // exited within 30 s. The finally block also runs after a failed assert, so
                    // the folder is removed either way.
                    Process.Start("kill", "-TERM " + service.Id).WaitForExit();
                    if (!service.WaitForExit(30000))
                    {
                        service.Kill();
                    }
                    Directory.Delete(dir, true);
                }
            }
        }

        // A failed event step is reported at once (Success false); the fallback steps run only when
        // the failed step is Important.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void A_failed_event_step_publishes_a_failed_result_and_runs_the_fallback_only_when_important(bool important)
        {
            var dir = Path.Combine(Path.GetTempPath(), "au-event-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "in"));
            File.WriteAllText(Path.Combine(dir, "in/database-1.0.0.zip"), "db");
            // Builds a MoveFilesModule step that moves packages prefixed database from the given
            // folder to dir/out; the theory's parameter sets Important on both the main and the
            // fallback step.
            Step Move(string from) => new Step { ModuleName = "Dravodor.AutoUpdater.MainModules.MoveFilesModule", Important = important,
                Parameters = JObject.FromObject(new { TempFolder = from, TargetFolder = Path.Combine(dir, "out"), PackagePrefixName = "database" }) };
            var lf = NullLoggerFactory.Instance;
            var modules = new ModuleService(new Logger<ModuleService>(lf), lf);
            // Modules load from the test's own base directory; without the module no step could
            // run.
            Assert.True(modules.LoadModules(AppDomain.CurrentDomain.BaseDirectory, new[] { "Dravodor.AutoUpdater.MainModules.MoveFilesModule" }));
            using (var connection = new ConnectionFactory("tcp://127.0.0.1:" + broker.Port).CreateConnection(null, null))
            {
                var bus = new ActiveMqMessageBus(connection.CreateSession(AcknowledgementMode.AutoAcknowledge), "AutoUpdaterTest", new JsonMessageSerializer());
                var results = new BlockingCollection<UpdateDatabaseResultEvent>();
                bus.Subscribe<UpdateDatabaseResultEvent>(DestinationType.Topic, results.Add);
                connection.Start();
                var service = new UpdateProcedureService(modules, new Logger<UpdateProcedureService>(lf), bus);
                // One event with a main step that has no source folder and a fallback that moves
                // from dir/in, so only the fallback can bring the zip to dir/out.
                service.SetUpdateProcedure(new UpdateProcedure { Events = { new UpdaterEvent { Name = "UpdateDatabaseEvent",
                    Steps = { Move("") }, FailedSteps = new List<Step> { Move(Path.Combine(dir, "in")) } } } });

                // Handle is called directly rather than through the broker; the result still
                // travels through the broker to the subscriber above.
                new UpdateDatabaseEventHandler(service).Handle(new UpdateDatabaseEvent());

                Assert.True(results.TryTake(out var result, 30000));
                Assert.Equal(("UpdateDatabaseEvent", false), (result.EventName, result.Success));
                // With important true the fallback ran and out/database-1.0.0.zip exists; with
                // false it does not.
                Assert.Equal(important, File.Exists(Path.Combine(dir, "out/database-1.0.0.zip")));
            }
            Directory.Delete(dir, true);
        }
    }
}
