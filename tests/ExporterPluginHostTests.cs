using Dravodor.VarastoStore.Model;
using Dravodor.VarastoStore.Model.Infrastructure;
using Dravodor.VarastoStore.Settings;
using Newtonsoft.Json.Linq;
using SqlServerStandIn;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading.Tasks;
using Xunit;

namespace Dravodor.Tests
{
    /// <summary>
    /// The exporters run by the VarastoStore plugin host (found in plugins/Exporter under the working
    /// folder, registered, authorized, executed for instance "1") against the SQL Server stand-in,
    /// uploading to Debian's sshd and vsftpd. The authorization answer is given here in place of the
    /// auth server (ConnectionStringAllowed, so the plugin gets the stand-in's connection string).
    /// </summary>
    [Collection("CurrentDirectory")]
    public sealed class ExporterPluginHostTests : IClassFixture<ExporterPluginHostTests.FtpSftpServers>, IDisposable
    {
        /// <summary>
        /// Debian's sshd (SFTP) and vsftpd (FTPS) on free local ports, started by tests/servers/ftp-sftp.sh;
        /// uploads land in Home (user exporter, password exporter1).
        /// </summary>
        public sealed class FtpSftpServers : IDisposable
        {
            /// <summary>
            /// Each fixture gets its own folder under temp, so the servers' files and home are
            /// never shared with another fixture instance.
            /// </summary>
            public readonly string Dir = Path.Combine(Path.GetTempPath(), "ftp-sftp-" + Guid.NewGuid().ToString("N"));
            /// <summary>
            /// Both ports are chosen before the constructor's start call and are passed to the
            /// script as its arguments.
            /// </summary>
            public readonly int SshPort = FreePort(), FtpPort = FreePort();
            public string Home => Path.Combine(Dir, "home");

            /// <summary>
            /// A nonzero exit throws here, so a failed start fails the whole class before any of
            /// its tests run.
            /// </summary>
            public FtpSftpServers() => Run($"start {Dir} {SshPort} {FtpPort}");
            public void Dispose() => Run($"stop {Dir}");

            /// <summary>
            /// Binding to port 0 lets the operating system choose an unused port, and the listener
            /// is stopped at once so that number can be handed to the servers.
            /// </summary>
            private static int FreePort()
            {
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                var port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                return port;
            }

            private static void Run(string args)
            {
                // The script is looked up next to the test assembly, so servers/ftp-sftp.sh must
                // be in the output folder.
                var script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "servers", "ftp-sftp.sh");
                // The quotes keep a script path with spaces as one bash argument; UseShellExecute
                // false starts bash directly.
                var p = Process.Start(new ProcessStartInfo("bash", $"\"{script}\" {args}") { UseShellExecute = false });
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException("ftp-sftp.sh " + args + " failed");
            }
        }

        /// <summary>
        /// A stand-in object of interface T whose calls are all answered by one function (null for void).
        /// </summary>
        public sealed class Fake<T> : RealProxy
        {
            /// <summary>
            /// Receives every intercepted call, and its result is returned unchanged, so it must
            /// fit the method's return type (a Task for async methods).
            /// </summary>
            private readonly Func<IMethodCallMessage, object> answer;
            public Fake(Func<IMethodCallMessage, object> answer) : base(typeof(T)) => this.answer = answer;
            public T Object => (T)GetTransparentProxy();

            /// <summary>
            /// Every call through the transparent proxy arrives here; the answer's value becomes
            /// the return value, with no out arguments.
            /// </summary>
            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                return new ReturnMessage(answer(call), null, 0, call.LogicalCallContext, call);
            }
        }

        private readonly FtpSftpServers servers;
        /// <summary>
        /// Saved so Dispose can restore the directory that the constructor replaces with work.
        /// </summary>
        private readonly string previousDirectory = Directory.GetCurrentDirectory();
        private readonly string work = Path.Combine(Path.GetTempPath(), "exporter-" + Guid.NewGuid().ToString("N"));
        private readonly string data;
        private readonly TdsServer sql;
        /// <summary>
        /// Collects each PluginLog the host sends to the mediator in a PluginStateRequest; Run
        /// checks only the last one.
        /// </summary>
        private readonly List<PluginLogDto> states = new List<PluginLogDto>();
        /// <summary>
        /// Keeps only each event's message text, so tests can match whole lines with
        /// Assert.Contains.
        /// </summary>
        private readonly NLog.Targets.MemoryTarget log = new NLog.Targets.MemoryTarget { Layout = "${message}" };

        public ExporterPluginHostTests(FtpSftpServers servers)
        {
            this.servers = servers;
            data = Path.Combine(work, "data");
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(data);
            foreach (var file in Directory.GetFiles(Path.Combine(bin, "SqlServer", "data")))
                File.Copy(file, Path.Combine(data, Path.GetFileName(file)));
            // Only these two assemblies go into the plugins folder that ScanPlugins reads once the
            // current directory is work.
            var plugins = Directory.CreateDirectory(Path.Combine(work, "plugins", "Exporter")).FullName;
            foreach (var dll in new[] { "Dravodor.VarastoStore.ExporterPlugins.dll", "Dravodor.VarastoStore.PluginInterface.dll" })
                File.Copy(Path.Combine(bin, dll), Path.Combine(plugins, dll));
            sql = TdsServer.Start(0, data, recordsFolder: Path.Combine(work, "records"));
            // The tests look for the State and Exporter folders under work, so this must happen
            // before any Run.
            Directory.SetCurrentDirectory(work);
            // The servers' home is shared by every test of the class, so it is emptied here;
            // otherwise Uploaded would also list files from earlier tests.
            foreach (var file in Directory.GetFiles(servers.Home)) File.Delete(file);
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(previousDirectory);
            sql.Dispose();
        }

        private async Task Run(string plugin, int ftpPort, string parameters, string password = "exporter1")
        {
            File.WriteAllText(Path.Combine(data, "O_MHD_POBIERZ_PARAMETRY_Z_IHURT.json"), $@"{{
  ""columns"": {{ ""ID_PS"": ""nvarchar"", ""ID_PS_PAYBACK"": ""nvarchar"", ""NAZWA_PS"": ""nvarchar"", ""LOKALIZACJA"": ""nvarchar"", ""LISTA_REJESTROW"": ""nvarchar"",
    ""LISTA_MAGAZYNOW"": ""nvarchar"", ""FTP_HOST"": ""nvarchar"", ""FTP_UZYTKOWNIK"": ""nvarchar"", ""FTP_HASLO"": ""nvarchar"", ""FTP_KATALOG"": ""nvarchar"", ""FTP_CZY_TRYB_PASYWNY"": ""bit"" }},
  ""rows"": [ [ ""PS01"", ""PB0001"", ""Sklep 1"", ""Warszawa"", ""1,2"", ""MAG1"", ""127.0.0.1:{ftpPort}"", ""exporter"", ""{password}"", ""{servers.Home}"", true ] ]
}}");
            var settings = new ConnectorSettings();
            settings.DomainConfiguration["1"] = new DomainConfig { Server = "127.0.0.1," + sql.Port, DatabaseName = "iHurt", UserName = "varasto", Password = "StandIn#2024" };
            // Every configuration call, whatever its method, answers with this same settings
            // object.
            var config = new Fake<IVarastoConfigManager>(call => settings).Object;
            var mediator = new Fake<IVarastoMediatorService>(call =>
            {
                // States are recorded before answering, so the final assertion sees the state the
                // plugin ended in.
                if (call.GetArg(0) is PluginStateRequest state) states.Add(state.PluginLog);
                // Update methods other than the PluginCron ones get a plain true; all other
                // methods, PluginCron updates included, get a completed Task of true.
                return call.MethodName.StartsWith("Update") && !call.MethodName.Contains("PluginCron") ? (object)true : Task.FromResult(true);
            }).Object;
            // The answer authorizes only the plugin being run and allows it the connection string.
            var central = new Fake<IVarastoCentralService>(call => Task.FromResult(new PluginAuthorizationResponseDto
            {
                List = new[] { new PluginAuthorizationResponseDetailsDto { PluginName = plugin, IsAuthorized = true, ConnectionStringAllowed = true, CronExpression = "0 0 3 * * ?" } }
            })).Object;
            var registered = new InstanceRegisteredPlugins();
            var logging = new NLog.Config.LoggingConfiguration();
            logging.AddRuleForAllLevels(log);
            // The factory ignores the service name and always returns the fake central service.
            using (var host = new VarastoPluginHostService(new ServiceFactory<IVarastoCentralService>(name => central), mediator,
                new DbInstanceProviderService(config), registered, config, new NLog.LogFactory { Configuration = logging }.GetLogger("ExporterPluginHostTests")))
            {
                // The order matters: scanning registers the plugins found, authorizing sets their
                // rights for instance "1", and only then can Execute run the named plugin.
                host.ScanPlugins();
                host.AuthorizePlugins("1");
                await host.Execute(plugin, parameters, "1");
            }
            // Every run must end Stopped, even when an upload fails; the message carries the state
            // and AdditionalInfo to explain a mismatch.
            Assert.True(states.Last().State == PluginState.Stopped, states.Last().State + " " + states.Last().AdditionalInfo);
        }

        /// <summary>Uploaded (type, day) pairs, e.g. ("DS", 2026-12-10) from MHD_DS_PS01_20261210_20261213120000.xml.</summary>
        private IEnumerable<string> Uploaded() => Directory.GetFiles(servers.Home, "MHD_*.xml").Select(f => string.Join("_", Path.GetFileName(f).Split('_').Skip(1).Take(3))).OrderBy(x => x);

        /// <summary>
        /// With null parameters the daily exporter runs every task: one price file dated today plus
        /// five types for each of the three previous days, 16 files in all.
        /// </summary>
        [Fact]
        public async Task Daily_exporter_uploads_the_six_exports_of_the_last_three_days_by_SFTP_saves_the_price_date_and_cleans_up()
        {
            await Run("Dravodor.VarastoStore.ExporterPlugins.DailyExporterPlugin", servers.SshPort, null);

            // d runs from 1 to 3, so the days are yesterday and the two days before it, never
            // today.
            var days = Enumerable.Range(1, 3).Select(d => DateTime.Now.Date.AddDays(-d).ToString("yyyyMMdd"));
            var expected = new[] { "CE_PS01_" + DateTime.Now.ToString("yyyyMMdd") }
                .Concat(new[] { "SPRZ", "PAYBACK", "SM", "ZAK", "DS" }.SelectMany(t => days.Select(d => $"{t}_PS01_{d}"))).OrderBy(x => x);
            Assert.Equal(expected, Uploaded());
            var ce = Directory.GetFiles(servers.Home, "MHD_CE_*.xml").Single();
            Assert.Equal(File.ReadAllText(Path.Combine(data, "IE_MHD_CENY.xml")), File.ReadAllText(ce));
            // The state file is named after the plugin and instance "1", and the saved date is
            // compared with a fixed value, not with today.
            Assert.Equal(new DateTime(2026, 12, 12), DateTime.Parse(File.ReadAllText(Path.Combine(work, "State", "Dravodor.VarastoStore.ExporterPlugins.DailyExporterPlugin_1.txt"))));
            Assert.Empty(Directory.GetFiles(Path.Combine(work, "Exporter"), "*", SearchOption.AllDirectories));
        }

        /// <summary>
        /// Marks IE_MHD_CENY for recording by putting "record": true before its "xml" key, then
        /// runs only the CE task twice. The first call must ask for a full export with no date, the
        /// second a partial one with the date the first run saved.
        /// </summary>
        [Fact]
        public async Task Daily_price_export_is_full_at_first_then_asks_for_the_changes_since_the_saved_price_date()
        {
            var ceny = Path.Combine(data, "IE_MHD_CENY.json");
            File.WriteAllText(ceny, File.ReadAllText(ceny).Replace("\"xml\"", "\"record\": true, \"xml\""));

            // The second run reads the State file the first wrote, because both share this test's
            // working folder.
            for (int i = 0; i < 2; i++)
                await Run("Dravodor.VarastoStore.ExporterPlugins.DailyExporterPlugin", servers.SshPort, "{\"Tasks\": \"CE\"}");

            // The records are ordered by file name and taken as call order.
            var calls = Directory.GetFiles(Path.Combine(work, "records", "IE_MHD_CENY")).OrderBy(f => f).Select(f => JObject.Parse(File.ReadAllText(f)));
            Assert.Equal(new (bool, DateTime?)[] { (true, null), (false, new DateTime(2026, 12, 12)) },
                calls.Select(c => ((bool)c["@CZY_CALOSCIOWY"], (DateTime?)c["@PAR_OSTATNIA_DATA_EKSPORTU_CAL"])));
        }

        [Fact]
        public async Task A_failed_price_upload_saves_no_price_date_and_still_removes_the_file()
        {
            // The wrong password makes the FTPS login fail; the FtpLibrary parameter selects
            // fluentftp for this upload.
            await Run("Dravodor.VarastoStore.ExporterPlugins.DailyExporterPlugin", servers.FtpPort, "{\"Tasks\": \"CE\", \"FtpLibrary\": \"fluentftp\"}", "wrong");

            Assert.Empty(Uploaded());
            Assert.False(Directory.Exists(Path.Combine(work, "State")));
            Assert.Empty(Directory.GetFiles(Path.Combine(work, "Exporter"), "*", SearchOption.AllDirectories));
        }

        [Fact]
        public async Task An_SFTP_upload_to_a_server_that_is_not_SSH_times_out_is_retried_and_reported_failed_and_the_run_ends()
        {
            // 16 tries of two 15 s host key scans, with the task's retry delays: about 12 minutes.
            var run = Run("Dravodor.VarastoStore.ExporterPlugins.DailyExporterPlugin", servers.FtpPort, "{\"Tasks\": \"CE\"}");
            // WhenAny yields run only if it ends within 16 minutes, a bound above the expected
            // twelve; otherwise the assertion fails without waiting longer.
            Assert.Same(run, await Task.WhenAny(run, Task.Delay(TimeSpan.FromMinutes(16))));
            // Awaited again so any exception from the run itself is thrown, which WhenAny does not
            // do.
            await run;

            // Both lines are matched whole, character for character, against the plugin's log
            // messages.
            Assert.Contains("DailyExporterPlugin: Błąd wysyłki FTP (2)", log.Logs);
            Assert.Contains("DailyExporterPlugin: Wyslka dla zadania 'CE'. Plikow: 1; wynik: False", log.Logs);
            Assert.Empty(Uploaded());
            Assert.False(Directory.Exists(Path.Combine(work, "State")));
        }

        /// <summary>
        /// Only the DS task runs, uploaded over FTPS with fluentftp; one file per day of the
        /// previous month is expected.
        /// </summary>
        [Fact]
        public async Task Monthly_exporter_uploads_one_sales_document_export_per_day_of_the_previous_month_by_FTPS()
        {
            await Run("Dravodor.VarastoStore.ExporterPlugins.MonthlyExporterPlugin", servers.FtpPort, "{\"Tasks\": \"DS\", \"FtpLibrary\": \"fluentftp\"}");

            // The first day of the previous month: a run in March gives February's first day and
            // 28 or 29 expected files.
            var first = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1).AddMonths(-1);
            // Offsets 0 to n-1 from the first day list each day of the month once, already in the
            // sorted order Uploaded returns.
            var expected = Enumerable.Range(0, DateTime.DaysInMonth(first.Year, first.Month)).Select(d => "DS_PS01_" + first.AddDays(d).ToString("yyyyMMdd"));
            Assert.Equal(expected, Uploaded());
        }
    }
}
