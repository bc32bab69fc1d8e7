using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using DeviceId;
using Dravodor.AutoUpdater.Model;
using Dravodor.AutoUpdater.Model.Entities;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using SqlServerStandIn;
using Xunit;

namespace Dravodor.Tests
{
    /// <summary>
    /// GetConfigModule (005) run as a procedure step against a VarastoStore folder and the SQL
    /// stand-in, followed by a Kolex step that uses what it set. The Kolex files it reads and
    /// writes lie in the working directory, hence the collection.
    /// </summary>
    [Collection("CurrentDirectory")]
    public class GetConfigModuleTests : IDisposable
    {
        /// <summary>
        /// Key files next to the test assembly: RsaEncrypt reads public.key in XML form, and
        /// HybridEncrypt reads publickey.txt as a base64 CSP blob.
        /// </summary>
        private static readonly string keys = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "keys005");
        private readonly string dir = Path.Combine(Path.GetTempPath(), "getconfig-" + Guid.NewGuid().ToString("N"));
        private readonly string previousDirectory = Directory.GetCurrentDirectory();
        private readonly TdsServer sql = TdsServer.Start(0, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SqlServer", "data"));
        /// <summary>
        /// Shared by every Run call in a test, so properties set by one run, or by SetProperty, are
        /// visible to the next.
        /// </summary>
        private readonly ModuleService modules = new ModuleService(NullLogger<ModuleService>.Instance, NullLoggerFactory.Instance);
        private readonly Guid instanceId = Guid.NewGuid();

        public GetConfigModuleTests()
        {
            Directory.CreateDirectory(Path.Combine(dir, "varasto", "ConfigParameters"));
            // The host folder is named after DataSource, the same host,port string the tests
            // expect as Kolex.Host, so the following step finds it.
            Directory.CreateDirectory(Path.Combine(dir, "kolex", DataSource));
            Environment.SetEnvironmentVariable("KOLEX_DIR", Path.Combine(dir, "kolex"));
            // The relative writes below land in dir, next to the relative kolex.id name passed to
            // the module.
            Directory.SetCurrentDirectory(dir);
            File.WriteAllText("kolex.id", instanceId.ToString());
            // The migration file carries the four credentials the tests later expect in the
            // WsUser, WsPass, DbUser and DbPass properties.
            File.WriteAllText("KolexVarastoMigrationData.enc", HybridEncrypt("{\"KolexWsUser\":\"ws\",\"KolexWsPass\":\"wspass\",\"KolexDbUser\":\"db\",\"KolexDbPass\":\"dbpass\"}"));
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(previousDirectory);
            sql.Dispose();
            // The directory is restored before dir and everything in it is deleted.
            Directory.Delete(dir, true);
        }

        private string DataSource => $"127.0.0.1,{sql.Port}";

        private string Login => $"User ID=varasto;Password=StandIn#2024";

        /// <summary>
        /// Writes the service's exe.config under varasto; content is the XML placed inside
        /// configuration.
        /// </summary>
        private void ExeConfig(string content) => File.WriteAllText(Path.Combine(dir, "varasto", "Dravodor.VarastoStore.WinService.exe.config"),
            $"<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration>{content}</configuration>");

        /// <summary>
        /// Each module name becomes one step with the same parameters; the needed assemblies are
        /// loaded from the test folder, and ExecuteStartup runs the steps in order.
        /// </summary>
        private bool Run(params string[] modulesToRun)
        {
            // KolexInstanceIdFileName is relative and resolves against dir, the current directory.
            var procedure = new UpdateProcedure { Startup = new StartupProcedure { Steps = modulesToRun.Select(m => new Step { ModuleName = m,
                Parameters = JObject.FromObject(new { VarastoStoreServiceLocation = Path.Combine(dir, "varasto"), KolexInstanceIdFileName = "kolex.id", Name = "Sklep" }) }).ToList() } };
            modules.LoadModules(AppDomain.CurrentDomain.BaseDirectory, procedure.GetRequiredModules());
            var service = new UpdateProcedureService(modules, NullLogger<UpdateProcedureService>.Instance, null);
            service.SetUpdateProcedure(procedure);
            return service.ExecuteStartup().ExecuteResult;
        }

        private const string GetConfig = "Dravodor.AutoUpdater.VarastoStoreConfigModules.GetConfigModule";

        [Theory]
        [InlineData("plain")]
        [InlineData("encrypted")]
        [InlineData("iConnectorConfig")]
        // No exe.config at all: the iConnector file is read all the same.
        [InlineData("iConnectorConfig alone")]
        public void GetConfig_sets_the_store_Kolex_settings_for_the_next_step(string source)
        {
            // plain: the connection string sits under DefaultConnection in connectionStrings.
            if (source == "plain") ExeConfig($"<connectionStrings><add name=\"DefaultConnection\" connectionString=\"Data Source={DataSource};{Login}\"/></connectionStrings>");
            // encrypted: the same string, RSA-encrypted with the public key, under the appSettings
            // key connectionString.
            if (source == "encrypted") ExeConfig($"<appSettings><add key=\"connectionString\" value=\"{RsaEncrypt($"Data Source={DataSource};{Login}")}\"/></appSettings>");
            if (source.StartsWith("iConnectorConfig"))
            {
                // Only this case writes an exe.config, with empty appSettings; "iConnectorConfig
                // alone" writes none.
                if (source == "iConnectorConfig") ExeConfig("<appSettings/>");
                // As the VarastoStore service writes it (012 SecurityUtils).
                var entropy = Encoding.Default.GetBytes(new DeviceIdBuilder().OnWindows(w => w.AddMotherboardSerialNumber()).ToString());
                var json = $"{{\"DomainConfiguration\":{{\"1\":{{\"Server\":\"{DataSource}\",\"DatabaseName\":\"store\",\"UserName\":\"varasto\",\"Password\":\"StandIn#2024\"}}}}}}";
                File.WriteAllText(Path.Combine(dir, "varasto", "ConfigParameters", "iConnectorConfig.enc"),
                    Convert.ToBase64String(ProtectedData.Protect(Encoding.Default.GetBytes(json), entropy, DataProtectionScope.LocalMachine)));
            }

            // The second step uses what GetConfig set, so both must succeed.
            Assert.True(Run(GetConfig, "Dravodor.AutoUpdater.KolexModules.KolexDodajInstalacjeModule"));

            Assert.Equal(("5250001009", "PS01", DataSource, DataSource), (modules.GetProperty<string>("Kolex.Nip"),
                modules.GetProperty<string>("Kolex.PS_ID"), modules.GetProperty<string>("Kolex.Host"), modules.GetProperty<string>("DomainDataSource")));
            Assert.Equal(("ws", "wspass", "db", "dbpass"), (modules.GetProperty<string>("Kolex.WsUser"), modules.GetProperty<string>("Kolex.WsPass"),
                modules.GetProperty<string>("Kolex.DbUser"), modules.GetProperty<string>("Kolex.DbPass")));
            // Left untested by GetConfig (0), probed by the Kolex step: the Kolex host answered.
            Assert.Equal(1, modules.GetProperty<int>("Kolex.DataSource"));
            // The second step writes the installation into the host folder's Konfiguracja.xml, and
            // its id must be the one from kolex.id.
            var instalacja = XElement.Load(Path.Combine(dir, "kolex", DataSource, "Konfiguracja.xml")).Descendants("IdInstalacji").Single();
            Assert.Equal(instanceId, new Guid(instalacja.Value));
        }

        [Fact]
        public void Kolex_credentials_are_migrated_once_then_read_from_KolexSettings()
        {
            ExeConfig($"<connectionStrings><add name=\"DefaultConnection\" connectionString=\"Data Source={DataSource};{Login}\"/></connectionStrings>");
            Assert.True(Run(GetConfig));
            Assert.False(File.Exists("KolexVarastoMigrationData.enc"));
            // Clearing the property means the second run's value cannot be left over from the
            // first run.
            modules.SetProperty("Kolex.WsPass", null);

            Assert.True(Run(GetConfig));

            Assert.Equal("wspass", modules.GetProperty<string>("Kolex.WsPass"));
        }

        [Fact]
        public void GetConfig_without_a_connection_string_fails()
        {
            // Empty appSettings and no iConnectorConfig.enc leave the module no connection string.
            ExeConfig("<appSettings/>");

            Assert.False(Run(GetConfig));
            // Kolex.Host must stay unset when the step fails.
            Assert.Null(modules.GetProperty("Kolex.Host"));
        }

        private static string RsaEncrypt(string text)
        {
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(File.ReadAllText(Path.Combine(keys, "public.key")));
                // The false argument selects PKCS#1 v1.5 padding, not OAEP.
                return Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(text), false));
            }
        }

        /// <summary>KolexVarastoMigrationData.enc: "INV", key and IV lengths, RSA-OAEP key, IV, AES data.</summary>
        private static string HybridEncrypt(string text)
        {
            using (var aes = Aes.Create())
            using (var rsa = new RSACryptoServiceProvider())
            using (var ms = new MemoryStream())
            {
                // The public key comes from a base64 CSP blob, not from XML as in RsaEncrypt.
                rsa.ImportCspBlob(Convert.FromBase64String(File.ReadAllText(Path.Combine(keys, "publickey.txt"))));
                // Aes.Create makes a random key and IV; true selects OAEP padding for the
                // encrypted key.
                var key = rsa.Encrypt(aes.Key, true);
                var data = aes.CreateEncryptor().TransformFinalBlock(Encoding.UTF8.GetBytes(text), 0, Encoding.UTF8.GetByteCount(text));
                // The lengths are written with BitConverter, so their byte order is the machine's
                // own.
                foreach (var part in new[] { Encoding.UTF8.GetBytes("INV"), BitConverter.GetBytes(key.Length), BitConverter.GetBytes(aes.IV.Length), key, aes.IV, data })
                    ms.Write(part, 0, part.Length);
                return Convert.ToBase64String(ms.ToArray());
            }
        }
    }
}
