/*
 * Checks how the store's config manager migrates an older install's settings into its encrypted
 * config. Each case writes old-style files into one shared temporary folder made the working
 * directory, builds a fresh VarastoConfigManager and checks the ConnectorSettings it returns. The
 * collection with parallelization disabled keeps these cases apart from others that change the
 * process-wide current directory; the constructor empties the folder and Dispose restores the
 * previous directory. HybridEncrypt builds an encrypted input file with a public key stored next
 * to the test binaries.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Dravodor.VarastoStore.Model.Infrastructure;
using Dravodor.VarastoStore.Settings;
using NLog;
using Xunit;

namespace Dravodor.Tests
{
    [CollectionDefinition("CurrentDirectory", DisableParallelization = true)]
    public class CurrentDirectoryCollection { }

    /// <summary>
    /// The migration resolves its paths against the working directory once per process, so every
    /// case runs in the same folder, emptied first: the service folder of an older install.
    /// </summary>
    [Collection("CurrentDirectory")]
    public class ConfigMigrationTests : IDisposable
    {
        /// <summary>
        /// Static, so every case in the process uses the same folder as the migration requires; the
        /// GUID keeps separate runs apart.
        /// </summary>
        internal static readonly string dir = Path.Combine(Path.GetTempPath(), "varasto-migration-" + Guid.NewGuid().ToString("N"));
        private static readonly string keys = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "keys");
        /// <summary>
        /// Captured per instance before the constructor changes the directory.
        /// </summary>
        private readonly string previousDirectory = Directory.GetCurrentDirectory();

        public ConfigMigrationTests()
        {
            // Deleting and recreating the folder keeps files an earlier case wrote, such as
            // config.json, out of the next one.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Directory.CreateDirectory(Path.Combine(dir, "ConfigParameters"));
            Directory.SetCurrentDirectory(dir);
        }

        public void Dispose() => Directory.SetCurrentDirectory(previousDirectory);

        /// <summary>
        /// NoInlining keeps this method as its own stack frame, which NLog's GetCurrentClassLogger
        /// inspects to name the logger after the calling class.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static ConnectorSettings Start() => new VarastoConfigManager(LogManager.GetCurrentClassLogger()).ConnectorSettings;

        /// <summary>
        /// The old settings are read from a .bak copy of the service's exe config, holding only the
        /// given appSettings.
        /// </summary>
        private static void WriteOldConfig(string appSettings) =>
            File.WriteAllText("Dravodor.VarastoStore.WinService.exe.config.bak",
                $"<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><appSettings>{appSettings}</appSettings></configuration>");

        [Fact]
        public void Old_install_settings_and_kolex_data_move_into_the_encrypted_config()
        {
            // The connection string is encrypted with the public key and PKCS#1 v1.5 padding (the
            // false argument), then stored base64 in the old config.
            string encryptedConnectionString;
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(File.ReadAllText(Path.Combine(keys, "private.key.public.xml")));
                encryptedConnectionString = Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes("Data Source=127.0.0.1,14330;Initial Catalog=store;User ID=sa;Password=s3cret"), false));
            }
            // The empty instancesEnc entry is one an earlier version left behind; it is stripped.
            WriteOldConfig($"<add key=\"connectionString\" value=\"{encryptedConnectionString}\"/><add key=\"instancesEnc\" value=\" \"/>" +
                           "<add key=\"instances\" value=\"1|127.0.0.1,14330|store_1|3|127.0.0.1,14331|store_3\"/>" +
                           "<add key=\"baseUrl\" value=\"http://127.0.0.1:8097\"/><add key=\"secretKey\" value=\"key1\"/>");
            File.WriteAllText("KolexData.enc", HybridEncrypt("{\"KolexWsUser\":\"wsuser\",\"KolexWsPass\":\"wspass\",\"KolexWsUrl\":\"http://127.0.0.1:8099/KOLEX2.php#\",\"KolexDbUser\":\"dbuser\",\"KolexDbPass\":\"dbpass\"}"));

            var settings = Start();

            // The instances value is read in triples of id, server and database, so
            // "1|…|store_1|3|…|store_3" yields the keys "1" and "3".
            Assert.Equal(new[] { "1", "3" }, settings.DomainConfiguration.Keys);
            var second = settings.DomainConfiguration["3"];
            // Server and database come from the instances entry; user and password come from the
            // decrypted connection string.
            Assert.Equal(("127.0.0.1,14331", "store_3", "sa", "s3cret"), (second.Server, second.DatabaseName, second.UserName, second.Password));
            Assert.Equal(IdentityProviderType.DomainDatabase, settings.IdentityProvider);
            // OAuthUrl and Environment are absent from the old files and take defaults; ApiUrl and
            // SecretKey come from baseUrl and secretKey.
            Assert.Equal(("https://iconnectortest.dravodor.pl", "stage", "http://127.0.0.1:8097", "key1"), (settings.OAuthUrl, settings.Environment, settings.ApiUrl, settings.SecretKey));
            Assert.Equal(("wsuser", "wspass", "dbuser", "dbpass"), (settings.KolexWsUser, settings.KolexWsPassword, settings.KolexDbUser, settings.KolexDbPassword));
            // The migrated input file is removed, and the new encrypted config must not hold the
            // password as plain text.
            Assert.False(File.Exists("KolexData.enc"));
            Assert.DoesNotContain("s3cret", File.ReadAllText(Path.Combine("ConfigParameters", "iConnectorConfig.enc")));
        }

        [Theory]
        [InlineData("UserCredentials", IdentityProviderType.UserCredentials)]
        // The name of an earlier version and the unset value both mean the domain database.
        [InlineData("ClientCredentials", IdentityProviderType.DomainDatabase)]
        [InlineData("None", IdentityProviderType.DomainDatabase)]
        public void Config_json_of_a_1_0_install_sets_the_identity_provider(string identityProvider, IdentityProviderType expected)
        {
            // A 1.0 install: the old appSettings give isProduction and baseUrl, and config.json
            // gives the rest.
            WriteOldConfig("<add key=\"isProduction\" value=\"true\"/><add key=\"baseUrl\" value=\"http://127.0.0.1:8097\"/>");
            File.WriteAllText("config.json", "{\"AppSettings\":{\"environment\":\"dev\",\"oAuthBaseUrl\":\"http://127.0.0.1:8098\",\"oAuthLoginPrefix\":\"iConnector\"," +
                                             $"\"scopes\":\"VarastoStore\",\"disableClientRegistration\":true,\"identityProvider\":\"{identityProvider}\"}}}}");

            var settings = Start();

            Assert.Equal(expected, settings.IdentityProvider);
            // Environment, OAuth URL and disableClientRegistration come from config.json;
            // IsProduction comes from the old appSettings.
            Assert.Equal(("dev", "http://127.0.0.1:8098", true, true), (settings.Environment, settings.OAuthUrl, settings.DisableClientRegistration, settings.IsProduction));
        }

        /// <summary>KolexData.enc as its maker writes it: "INV", key and IV lengths, RSA-OAEP key, IV, AES data.</summary>
        private static string HybridEncrypt(string text)
        {
            // A fresh AES key and IV (Aes.Create defaults: CBC with PKCS7 padding) encrypt the
            // text; the AES key itself is encrypted with RSA-OAEP (the true argument).
            using (var aes = Aes.Create())
            using (var rsa = new RSACryptoServiceProvider())
            using (var ms = new MemoryStream())
            {
                rsa.ImportCspBlob(Convert.FromBase64String(File.ReadAllText(Path.Combine(keys, "privatekey.public.txt"))));
                var key = rsa.Encrypt(aes.Key, true);
                var data = aes.CreateEncryptor().TransformFinalBlock(Encoding.UTF8.GetBytes(text), 0, Encoding.UTF8.GetByteCount(text));
                // Lengths are written by BitConverter as 4-byte ints in machine byte order, so a
                // 16-byte IV puts 16 in the second length field.
                foreach (var part in new[] { Encoding.UTF8.GetBytes("INV"), BitConverter.GetBytes(key.Length), BitConverter.GetBytes(aes.IV.Length), key, aes.IV, data })
                    ms.Write(part, 0, part.Length);
                return Convert.ToBase64String(ms.ToArray());
            }
        }
    }
}
