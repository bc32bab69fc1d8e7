using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Central;
using Dravodor.VarastoStore.WinService;
using Quartz;
using Quartz.Impl;
using SqlServerStandIn;
using Xunit;

namespace Dravodor.Tests
{
    /// <summary>
    /// The service started as mono-service starts it (OnStart builds the container as Program does), in the folder
    /// of an older install holding the shipped settings, against the SQL and central stand-ins on free ports. The
    /// settings' paths are fixed once per process, so this shares ConfigMigrationTests' folder.
    /// </summary>
    [Collection("CurrentDirectory")]
    public class VarastoServiceTests : IDisposable
    {
        private static readonly string bin = AppDomain.CurrentDomain.BaseDirectory;
        private readonly string previousDirectory = Directory.GetCurrentDirectory();

        public void Dispose() => Directory.SetCurrentDirectory(previousDirectory);

        [Theory]
        [InlineData("DomainDatabase", "iConnector_PS01")]
        [InlineData("UserCredentials", "iConnector_1001")]
        public void Service_logs_in_schedules_instructions_and_plugins_and_stops_within_seconds(string identityProvider, string clientId)
        {
            var dir = ConfigMigrationTests.dir;
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            var plugin = Directory.CreateDirectory(Path.Combine(dir, "plugins", "Dravodor.VarastoStore.ExporterPlugins")).FullName;
            foreach (var f in new[] { "Dravodor.VarastoStore.ExporterPlugins.dll", "Dravodor.VarastoStore.PluginInterface.dll" })
                File.Copy(Path.Combine(bin, f), Path.Combine(plugin, f));
            Directory.CreateDirectory(Path.Combine(dir, "ConfigParameters"));
            Directory.SetCurrentDirectory(dir);

            using (var sql = TdsServer.Start(0, Path.Combine(bin, "SqlServer", "data")))
            using (var central = CentralServer.Start(new Settings { Ports = new[] { CentralServer.FreePort() }, AmesPort = 0, DataFolder = Path.Combine(bin, "Central", "data"), RecordsFolder = Path.Combine(dir, "records") }))
            {
                var url = $"http://127.0.0.1:{central.Settings.Ports[0]}/";
                File.WriteAllText("config.json", File.ReadAllText(Path.Combine(bin, "config.json")).Replace("http://127.0.0.1:8098/", url).Replace("DomainDatabase", identityProvider));
                File.WriteAllText("Dravodor.VarastoStore.WinService.exe.config.bak", File.ReadAllText(Path.Combine(bin, "Dravodor.VarastoStore.WinService.exe.config.bak")).Replace("http://127.0.0.1:8097/", url));
                // A 1.1 install's encrypted settings; instance 2's database refuses the login, so with the domain
                // database its worker is waiting for the next try when the stop comes.
                string Db(string name, string password) => $"\"{name}\":{{\"InstanceName\":\"{name}\",\"Server\":\"127.0.0.1,{sql.Port}\",\"DatabaseName\":\"store\",\"UserName\":\"varasto\",\"Password\":\"{password}\"}}";
                File.WriteAllText(Path.Combine("ConfigParameters", "iConnectorConfig.enc"), Encrypt("{\"OAuthLogin\":\"1001\",\"OAuthPassword\":\"5260001122.0b7f3c2e-1d4a-4e8b-9c6d-2f5a7b8c9d01.store-secret\"," +
                    $"\"DomainConfiguration\":{{{Db("1", "StandIn#2024")},{Db("2", "wrong")}}}}}"));

                var service = new VarastoService();
                var watch = new Stopwatch();
                Call(service, "OnStart", new object[] { new string[0] });
                try
                {
                    IScheduler scheduler = null;
                    for (var i = 0; i < 60 && scheduler == null; i++, Thread.Sleep(500))
                        scheduler = SchedulerRepository.Instance.LookupAll()
                            .FirstOrDefault(s => s.CheckExists(new JobKey("Plugin_Dravodor.VarastoStore.ExporterPlugins.DailyExporterPlugin_1", "PluginGroup")).GetAwaiter().GetResult());

                    Assert.NotNull(scheduler);
                    Assert.True(scheduler.CheckExists(new JobKey("CheckForNewInstructionsToCallJob", "VarastoJobs")).GetAwaiter().GetResult());
                    Assert.Contains(central.Records, r => (string)r["Path"] == "/connect/token" && (string)r["Form"]["client_id"] == clientId && (int)r["Status"] == 200);
                }
                finally
                {
                    watch.Start();
                    Call(service, "OnStop", new object[0]);
                }
                Assert.InRange(watch.Elapsed.TotalSeconds, 0, 15);
            }
        }

        [Fact]
        public void Service_whose_start_fails_logs_it_keeps_running_and_stops()
        {
            // No settings at all: building the instances' services throws in the startup worker.
            var dir = ConfigMigrationTests.dir;
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Directory.SetCurrentDirectory(Directory.CreateDirectory(dir).FullName);
            var service = new VarastoService();
            var worker = (BackgroundWorker)typeof(VarastoService).GetField("startupWorker", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service);
            Call(service, "OnStart", new object[] { new string[0] });
            for (var i = 0; i < 60 && worker.IsBusy; i++) Thread.Sleep(500);
            // The completion handler runs on a pool thread; an exception there would end this process.
            Thread.Sleep(2000);
            var watch = Stopwatch.StartNew();
            Call(service, "OnStop", new object[0]);
            Assert.InRange(watch.Elapsed.TotalSeconds, 0, 15);
        }

        private static void Call(VarastoService service, string method, object[] args) =>
            typeof(VarastoService).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, args);

        /// <summary>The settings file as versions 1.0 and 1.1 wrote it: RSA-OAEP under the model's key.</summary>
        private static string Encrypt(string json)
        {
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(File.ReadAllText(Path.Combine(bin, "keys", "private.key.public.xml")));
                return Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(json), true));
            }
        }
    }
}
