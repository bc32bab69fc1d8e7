using Dravodor.VarastoStore.Model;
using Dravodor.VarastoStore.Model.Entities;
using Dravodor.VarastoStore.Model.Infrastructure;
using Dravodor.VarastoStore.Model.Infrastructure.Services;
using Dravodor.VarastoStore.Model.OAuth.Services;
using Dravodor.VarastoStore.Settings;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SqlServerStandIn;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

namespace Dravodor.Tests
{
    /// <summary>
    /// Plugins 002, 008, 009, 011 and 018 run by the VarastoStore plugin host for instance "1": found
    /// in plugins/ under the working folder, registered, authorized by the central stand-in (its
    /// clients.json), executed; the host logs in and talks to central through its own central service
    /// and gateway. The central stand-in listens on a free port; the plugins' "dev" address
    /// (localhost:8097) is turned to it by the handler of the gateway's http client.
    /// </summary>
    [Collection("CurrentDirectory")]
    public sealed class PluginHostTests : IDisposable
    {
        /// <summary>
        /// Restored in Dispose, because the constructor moves the process into the work folder. The
        /// "CurrentDirectory" collection keeps tests that change it from running at the same time.
        /// </summary>
        private readonly string previousDirectory = Directory.GetCurrentDirectory();
        /// <summary>
        /// A new folder for each test instance, so tests can change copied data freely. Dispose
        /// deletes it.
        /// </summary>
        private readonly string work = Path.Combine(Path.GetTempPath(), "plugins-" + Guid.NewGuid().ToString("N"));
        private readonly string sqlData, centralData;
        private readonly TdsServer sql;
        private readonly Central.CentralServer central;
        private readonly List<PluginLogDto> states = new List<PluginLogDto>();
        private readonly int port = Central.CentralServer.FreePort();

        private sealed class ToStandIn : HttpClientHandler
        {
            private readonly int port;
            public ToStandIn(int port) => this.port = port;
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // Only the port is replaced, and only for requests to 8097. The host and path are
                // kept, and every other request passes through unchanged.
                if (request.RequestUri.Port == 8097) request.RequestUri = new UriBuilder(request.RequestUri) { Port = port }.Uri;
                return base.SendAsync(request, cancellationToken);
            }
        }

        public PluginHostTests()
        {
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            // The data is copied so tests can edit, add or delete files without touching the build
            // output.
            sqlData = Copy(Path.Combine(bin, "SqlServer", "data"), Path.Combine(work, "sql"));
            centralData = Copy(Path.Combine(bin, "Central", "data"), Path.Combine(work, "central"));
            // The settings file holds the AMES address that the database hands to the plugin. It
            // is rewritten to the free port that central serves AMES on.
            var ames = Central.CentralServer.FreePort();
            var settingsFile = Path.Combine(sqlData, "CBT_AMES_PROMOCJE_GENERUJ.0.json");
            File.WriteAllText(settingsFile, File.ReadAllText(settingsFile).Replace("127.0.0.1:8099", "127.0.0.1:" + ames));
            // Port 0 is asked for. Run reads the port actually in use from sql.Port.
            sql = TdsServer.Start(0, sqlData, recordsFolder: Path.Combine(work, "sql-records"));
            central = Central.CentralServer.Start(new Central.Settings { Ports = new[] { port }, AmesPort = ames, DataFolder = centralData, RecordsFolder = Path.Combine(work, "central-records") });
            // Each plugin assembly goes into its own plugins subfolder, named after the assembly,
            // next to a copy of the plugin interface dll.
            foreach (var type in new[] { typeof(VarastoStore.SendPricePlugin.SendPricePlugin), typeof(VarastoStore.AutoUpdaterPlugin.AutoUpdaterPlugin),
                         typeof(UpdateProductDatabasePlugin.UpdateProductDatabasePlugin), typeof(VarastoStore.LoyalityProgramExportPlugins.LoyalityProgramExportPlugin),
                         typeof(VarastoStore.SpecialOfferPlugin.SpecialOfferPlugin) })
            {
                var folder = Directory.CreateDirectory(Path.Combine(work, "plugins", type.Assembly.GetName().Name)).FullName;
                foreach (var dll in new[] { type.Assembly.Location, Path.Combine(bin, "Dravodor.VarastoStore.PluginInterface.dll") })
                    File.Copy(dll, Path.Combine(folder, Path.GetFileName(dll)));
            }
            // StoreParameters writes here, and File.WriteAllText does not create a missing folder.
            Directory.CreateDirectory(Path.Combine(work, "ConfigParameters"));
            // From here on, the relative paths "ConfigParameters", "plugins" and "Timestamp"
            // resolve under work.
            Directory.SetCurrentDirectory(work);
        }

        public void Dispose()
        {
            // The current directory is left before work is deleted. The servers stop before the
            // folders they read and record into are removed.
            Directory.SetCurrentDirectory(previousDirectory);
            central.Dispose();
            sql.Dispose();
            Directory.Delete(work, true);
        }

        /// <summary>
        /// Mirrors the tree under from into to and returns to. from must have no trailing
        /// separator, so that Length + 1 also skips the separator. For example, "data\a\b.json"
        /// becomes "a\b.json". If from has no files, to is not created.
        /// </summary>
        private static string Copy(string from, string to)
        {
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(to, file.Substring(from.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            return to;
        }

        /// <summary>Stored parameter values of a plugin, as the host reads them from ConfigParameters.</summary>
        private static void StoreParameters(string plugin, object values)
        {
            // Uses the host's own non-public encryption, so the host can decrypt the file as it
            // would a stored one. The "_1" suffix is instance "1".
            var encrypt = typeof(VarastoPluginHostService).Assembly.GetType("Dravodor.VarastoStore.Model.SecurityUtils").GetMethod("EncryptString", BindingFlags.NonPublic | BindingFlags.Static);
            File.WriteAllText(Path.Combine("ConfigParameters", plugin + "_1.enc"), (string)encrypt.Invoke(null, new object[] { JsonConvert.SerializeObject(values) }));
        }

        private async Task Run(string plugin, PluginState state = PluginState.Stopped, int? databasePort = null, int? cancelAfterMs = null)
        {
            // The first registered client in clients.json. AuthorizePlugins checks against the
            // same file.
            var client = JArray.Parse(File.ReadAllText(Path.Combine(centralData, "clients.json")))[0];
            var settings = new ConnectorSettings
            {
                Environment = "dev", OAuthUrl = $"http://127.0.0.1:{port}/", ApiUrl = $"http://127.0.0.1:{port}/", OAuthLoginPrefix = "iConnector", Scopes = "VarastoStore",
                DisableClientRegistration = true, IdentityProvider = IdentityProviderType.UserCredentials
            };
            // databasePort lets a test point the host at a listener other than the database
            // server.
            settings.DomainConfiguration["1"] = new DomainConfig { Server = "127.0.0.1," + (databasePort ?? sql.Port), DatabaseName = "iHurt", UserName = "varasto", Password = "StandIn#2024" };
            var config = new ExporterPluginHostTests.Fake<IVarastoConfigManager>(call => settings).Object;
            var mediator = new ExporterPluginHostTests.Fake<IVarastoMediatorService>(call =>
            {
                if (call.GetArg(0) is PluginStateRequest state) states.Add(state.PluginLog);
                // Update methods other than PluginCron return a bool directly. All others return
                // Task<bool>.
                return call.MethodName.StartsWith("Update") && !call.MethodName.Contains("PluginCron") ? (object)true : Task.FromResult(true);
            }).Object;
            // The stored ClientId carries the "iConnector_" prefix, which OAuthLoginPrefix adds
            // back. Substring throws if the id is shorter than the prefix.
            var credentials = new VarastoCredentials(((string)client["ClientId"]).Substring("iConnector_".Length), (string)client["ClientSecret"]);
            var identity = new ExporterPluginHostTests.Fake<IIdentityProviderService>(call => call.MethodName == "GetCredentials" ? (object)credentials : Task.FromResult(credentials)).Object;
            var services = new ServiceCollection();
            services.AddHttpClient("oAuth", c => c.BaseAddress = new Uri(settings.OAuthUrl));
            // Only the "default" client is redirected. "oAuth" already has the central port in its
            // base address.
            services.AddHttpClient("default").ConfigurePrimaryHttpMessageHandler(() => new ToStandIn(port));
            var http = services.BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
            var logger = NLog.LogManager.GetLogger("PluginHostTests");
            var oAuth = new OAuthService(logger, config, http);
            var centralService = new VarastoCentralService("1", logger, new VarastoCentralGatewayService(logger, config, oAuth, http), identity, mediator, null, config);
            using (var host = new VarastoPluginHostService(new ServiceFactory<IVarastoCentralService>(name => centralService), mediator,
                new DbInstanceProviderService(config), new InstanceRegisteredPlugins(), config, logger))
            {
                // Login must succeed before scanning, because authorizing the plugins goes through
                // central.
                Assert.True(centralService.LoginUser());
                host.ScanPlugins();
                host.AuthorizePlugins("1");
                // As the service's stop does while the job runs.
                if (cancelAfterMs != null) _ = Task.Delay(cancelAfterMs.Value).ContinueWith(t => host.CancelAllPluginJobs());
                await host.Execute(plugin, null, "1");
            }
            // Last() throws if the plugin never reported a state.
            Assert.True(states.Last().State == state, states.Last().State + " " + states.Last().AdditionalInfo);
        }

        /// <summary>
        /// Recorded paths may start with '/', so it is trimmed before comparing.
        /// </summary>
        private JObject[] Received(string path) => central.Records.Where(r => ((string)r["Path"]).TrimStart('/') == path).ToArray();

        /// <summary>
        /// One folder per procedure, with calls in file-name order. GetFiles throws if the
        /// procedure was never called.
        /// </summary>
        private JObject[] Calls(string procedure) => Directory.GetFiles(Path.Combine(work, "sql-records", procedure)).OrderBy(f => f).Select(f => JObject.Parse(File.ReadAllText(f))).ToArray();

        [Theory]
        [InlineData(null, new[] { "1001,1002,1003", "1004" }, "1004")]
        // A given start marker is read from and leaves the marker file alone.
        [InlineData("1002", new[] { "1003,1004" }, null)]
        public async Task Send_price_posts_the_prices_in_batches_and_moves_the_marker_after_each(string timestamp, string[] batches, string marker)
        {
            const string plugin = "Dravodor.VarastoStore.SendPricePlugin.SendPricePlugin";
            // With NumberOfRecords 3 and rows 1001–1004, the posts are 1001,1002,1003 and then
            // 1004, and the marker ends at 1004.
            StoreParameters(plugin, new { NumberOfRecords = "3", Timestamp = timestamp });

            await Run(plugin);

            var posts = Received("api/WholesaleAndClientAppData/DaneOCenachZHurtowniIAplikacjiKlienckiej").Select(r => JObject.Parse((string)r["Body"])["list"]);
            Assert.Equal(batches, posts.Select(l => string.Join(",", l.Select(p => (long)p["T"]))));
            var last = posts.Last().Last();
            Assert.Equal(("PS01", "T0004", "5900000000024", 105.00m), ((string)last["S"], (string)last["P"], (string)last["B"], (decimal)last["PR"]));
            var file = Path.Combine(work, "Timestamp", "ts_price.txt");
            // A missing marker file counts as null, as expected when a start marker was given.
            Assert.Equal(marker, File.Exists(file) ? File.ReadAllText(file).Trim() : null);
        }

        [Fact]
        public async Task Send_price_cancelled_during_the_query_ends_at_once_with_a_failed_run()
        {
            // A database that takes the connection and never answers, so the query still runs when the job is cancelled.
            var database = new TcpListener(IPAddress.Loopback, 0);
            database.Start();
            try
            {
                var watch = System.Diagnostics.Stopwatch.StartNew();

                // The job is cancelled 3000 ms in. Without cancellation, the query would wait on
                // the silent listener.
                await Run("Dravodor.VarastoStore.SendPricePlugin.SendPricePlugin", PluginState.ExecutionError, ((IPEndPoint)database.LocalEndpoint).Port, 3000);

                // The bound covers setup, login and scanning as well as the cancelled query.
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(12), watch.Elapsed.ToString());
            }
            finally
            {
                // Stopped in finally, so the port is released even when the run or an assertion
                // throws.
                database.Stop();
            }
        }

        [Fact]
        public async Task Special_offer_imports_the_offer_xml_from_central_into_the_store_database()
        {
            await Run("Dravodor.VarastoStore.SpecialOfferPlugin.SpecialOfferPlugin");

            // Both sides are parsed and compared as trees, so only content counts, not layout.
            // Single() also requires exactly one import call.
            Assert.True(XNode.DeepEquals(XElement.Parse(File.ReadAllText(Path.Combine(centralData, "SpecialOffer.xml"))),
                XElement.Parse((string)Calls("CBT_IHURT_PROMOCJE_IMPORT").Single()["@XML_PROMOCJE"])));
        }

        [Fact]
        public async Task Auto_updater_plugin_reports_the_updater_version_and_runtime_once_until_they_change()
        {
            var programFiles = Path.Combine(work, "ProgramFiles");
            var exe = Path.Combine(programFiles, "Dravodor.AutoUpdater.WinService", "Dravodor.AutoUpdater.WinService.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(exe));
            // Any file with a version resource will do. The test compares the reported version
            // with the file's own.
            File.Copy(typeof(JsonConvert).Assembly.Location, exe);
            // The plugin looks for the updater under this variable.
            Environment.SetEnvironmentVariable("programfiles", programFiles);

            for (int i = 0; i < 2; i++)
                await Run("Dravodor.VarastoStore.AutoUpdaterPlugin.AutoUpdaterPlugin");

            var log = Received("api/AutoUpdater/SaveLog").Single();
            var list = JObject.Parse((string)log["Body"])["List"];
            Assert.Equal(new[] { 1, 3, 4 }, list.Select(e => (int)e["Operation"]));
            Assert.Equal(System.Diagnostics.FileVersionInfo.GetVersionInfo(exe).FileVersion, (string)list[0]["Details"]);
        }

        [Theory]
        [InlineData("Dravodor.UpdateProductDatabasePlugin.UpdateProductDatabasePlugin", "CBT_IHURT_TOWARY_ZWROC_XML.xml")]
        [InlineData("Dravodor.UpdateProductDatabasePlugin.UpdateProductDatabaseDifferentialPlugin", "CBT_IHURT_TOWARY_ZWROC_XML.2.json")]
        public async Task Update_product_database_sends_the_products_to_central_and_imports_the_three_parts_it_returns(string plugin, string productsFile)
        {
            StoreParameters(plugin, new { WaitBeforeFirstRequest = "1", WaitBeforeNextRequests = "1" });

            await Run(plugin);

            var sent = (string)Received("api/Product").Single()["Body"];
            var products = File.ReadAllText(Path.Combine(sqlData, productsFile));
            // The full export is stored as XML. The differential one is stored as JSON with the
            // XML in output.@XML_TOWARY.
            Assert.True(XNode.DeepEquals(XElement.Parse(productsFile.EndsWith(".xml") ? products : (string)JObject.Parse(products)["output"]["@XML_TOWARY"]), XElement.Parse(sent)));
            var import = Calls("CBT_IHURT_IMPORT").Single();
            // partN in central's product folder matches the Nth import parameter. Select is lazy
            // and runs inside Assert.Equal.
            var parts = new[] { "@XML_TOWARY", "@XML_TOWARY_KLASY", "@XML_KLASYFIKACJE" }.Select((p, i) =>
                XNode.DeepEquals(XElement.Parse(File.ReadAllText(Directory.GetFiles(Path.Combine(centralData, "product"), $"part{i + 1}.*").Single())), XElement.Parse((string)import[p])));
            Assert.Equal(new[] { true, true, true }, parts);
        }

        [Fact]
        public async Task Update_product_database_fails_when_central_never_delivers_the_database()
        {
            const string plugin = "Dravodor.UpdateProductDatabasePlugin.UpdateProductDatabasePlugin";
            StoreParameters(plugin, new { WaitBeforeFirstRequest = "0", WaitBeforeNextRequests = "0", ImportDataFromCentralTimeLimit = "0" });
            // With a time limit of "0", central is not ready before the limit passes.
            File.WriteAllText(Path.Combine(centralData, "product", "ready-after.txt"), "1000");

            await Run(plugin, PluginState.ExecutionError);

            // The folder exists only once the procedure has been called.
            Assert.False(Directory.Exists(Path.Combine(work, "sql-records", "CBT_IHURT_IMPORT")));
        }

        [Theory]
        [InlineData("Dravodor.VarastoStore.LoyalityProgramExportPlugins.LoyalityProgramExportPlugin", null, 1)]
        [InlineData("Dravodor.VarastoStore.LoyalityProgramExportPlugins.LoyalityProgramExportOnDemandPlugin", true, 1)]
        [InlineData("Dravodor.VarastoStore.LoyalityProgramExportPlugins.LoyalityProgramExportOnDemandPlugin", false, 0)]
        public async Task Loyalty_export_sends_each_shops_offers_to_the_ames_api(string plugin, bool? due, int exports)
        {
            // null keeps the data's own check result. true or false writes @CZY_WYKONAC.
            if (due != null)
                File.WriteAllText(Path.Combine(sqlData, "CBT_AMES_PROMOCJE_GENERUJ_SPRAWDZ.json"), $"{{ \"output\": {{ \"@CZY_WYKONAC\": {due.ToString().ToLower()} }} }}");

            await Run(plugin);

            var sync = Received("api/offers/sync");
            Assert.Equal(exports, sync.Length);
            if (exports == 0) return;
            Assert.Equal("AMES01", (string)sync[0]["Form"]["storeId"]);
            var file = File.ReadAllBytes(Directory.GetFiles(Path.Combine(work, "central-records"), "*_file_file.xml").Single());
            // Decoded with the same windows-1250 encoding that the file declares.
            var text = Encoding.GetEncoding(1250).GetString(file);
            Assert.StartsWith("<?xml version=\"1.0\" encoding=\"windows-1250\"?>", text);
            Assert.Contains("<PROMOCJE ID_PS=\"AMES01\">", text);
        }

        [Fact]
        public async Task Loyalty_export_sends_nothing_for_a_shop_whose_promotions_cannot_be_read()
        {
            // Read four times, 30 seconds apart.
            File.Delete(Path.Combine(sqlData, "CBT_AMES_PROMOCJE_GENERUJ.1.AMES01.json"));

            // The shop's read fails every time, so the run ends in error and nothing is synced.
            await Run("Dravodor.VarastoStore.LoyalityProgramExportPlugins.LoyalityProgramExportPlugin", PluginState.ExecutionError);

            Assert.Empty(Received("api/offers/sync"));
        }
    }
}
