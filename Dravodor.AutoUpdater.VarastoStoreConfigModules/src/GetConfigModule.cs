/*
 * Finds the VarastoStore service's database connection, asks that database for the Kolex
 * identifiers, merges in Kolex credentials from a machine-bound encrypted file, and publishes the
 * result as host properties for later updater modules. Execute drives the chain: a connection
 * string from the service's exe.config or the iConnector file, then GetKolexConfig, which queries
 * the stored procedure and afterwards, in this order, loads file credentials, reads the instance
 * id and adjusts PS_ID. Execute returns false and publishes nothing when no connection string is
 * found or the Kolex lookup fails. The Kolex data files are named by relative paths, so they
 * resolve against the process's current directory.
 */
namespace Dravodor.AutoUpdater.VarastoStoreConfigModules
{
    using DeviceId;
    using DeviceId.Windows;
    using Dravodor.AutoUpdater.Interface;
    using Dravodor.AutoUpdater.Model;
    using Newtonsoft.Json;
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Resources;
    using System.Security.Cryptography;
    using System.Text;
    using System.Xml;

    /// <summary>
    /// Parameters parsed from Execute's JSON; only VarastoStoreServiceLocation goes through
    /// SetupVariables before use.
    /// </summary>
    public class GetConfigParametersDTO
    {
        public string VarastoStoreServiceLocation { get; set; }
        public string KeyFileName { get; set; }
        public string KolexInstanceIdFileName { get; set; }
        public bool IsTest { get; set; }
    }

    public class GetConfigModule : ModuleAbstract, IAutoUpdaterModule
    {
        /// <summary>
        /// Upper bound that TestProtect enforces on PS_ID by cutting it, applied after any test
        /// suffix is added.
        /// </summary>
        private const int MAX_ID_LENGTH = 64;

        private const string KOLEX_DATA_FILE = "KolexSettings.enc";
        /// <summary>
        /// When present, this file is decrypted with the embedded private key, re-saved as
        /// KOLEX_DATA_FILE and then deleted, so the migration runs once per machine.
        /// </summary>
        private const string KOLEX_MIGRATION_DATA_FILE = "KolexVarastoMigrationData.enc";

        public override bool Execute(string jsonParams, string propertyContext = null)
        {
            var parameters = DeserializeParameters<GetConfigParametersDTO>(jsonParams);
            FillVariables(parameters);

            try
            {
                // The service's own exe.config is tried first; the encrypted iConnector file is
                // consulted only when that is missing or finds no connection string.
                if (GetConnectionStringOld(parameters.VarastoStoreServiceLocation, out string connectionString) ||
                    GetConnectionStringV13(parameters.VarastoStoreServiceLocation, out connectionString))
                {
                    // The whole settings object is returned even on partial data: missing
                    // credentials or instance id do not make this call fail.
                    if (GetKolexConfig(connectionString, parameters.KolexInstanceIdFileName, parameters.IsTest, out var domainDataSource, out var kolexSettings))
                    {
                        // Only a parsed, non-empty GUID is published, wrapped in braces, e.g. a
                        // 36-character GUID becomes a 38-character "{...}" string.
                        if (kolexSettings.InstanceId != null && kolexSettings.InstanceId != Guid.Empty)
                        {
                            Host.SetProperty("Kolex.InstanceId", "{" + kolexSettings.InstanceId + "}");
                        }

                        Host.SetProperty("Kolex.Nip", kolexSettings.Nip);
                        Host.SetProperty("Kolex.PS_ID", kolexSettings.PsId); 
                        Host.SetProperty("Kolex.Host", kolexSettings.KolexServer); 
                        Host.SetProperty("DomainDataSource", domainDataSource); 
                        // MsSql is 0, which the Kolex modules read as "not yet tested": they probe
                        // Kolex.Host, then DomainDataSource, as ShouldTestConnection asks.
                        Host.SetProperty("Kolex.DataSource", DatabaseType.MsSql);
                        // The five credential values go through SetPropertyProtected, while
                        // identifiers and server names use SetProperty.
                        Host.SetPropertyProtected("Kolex.WsUser", kolexSettings.KolexWsUser);
                        Host.SetPropertyProtected("Kolex.WsPass", kolexSettings.KolexWsPass);
                        Host.SetPropertyProtected("Kolex.WsUrl", kolexSettings.KolexWsUrl);
                        Host.SetPropertyProtected("Kolex.DbUser", kolexSettings.KolexDbUser);
                        Host.SetPropertyProtected("Kolex.DbPass", kolexSettings.KolexDbPass);
                        Host.SetProperty("Kolex.ShouldTestConnection", "true");

                        return true;
                    }

                    return false;
                }

                return false;
            }
            catch (Exception ex)
            {
                // Only the message is logged; the stack trace is dropped and the module reports
                // failure.
                LogError(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Mutates the DTO in place, so callers see the expanded service location afterwards.
        /// </summary>
        private static void FillVariables(GetConfigParametersDTO parameters)
        {
            parameters.VarastoStoreServiceLocation = SetupVariables(parameters.VarastoStoreServiceLocation);
        }

        /// <summary>
        /// Tries two config shapes, first match wins: an appSettings key "connectionString" holding
        /// an RSA-encrypted base64 value, then a plain connectionStrings entry "DefaultConnection".
        /// This method has no catch, so malformed XML or a failed decryption throws into Execute's
        /// catch and the iConnector fallback is never tried.
        /// </summary>
        private bool GetConnectionStringOld(string varastoStoreServiceLocation, out string connectionString)
        {
            connectionString = null;

            var varastoAppConfigPath = Path.Combine(varastoStoreServiceLocation, "Dravodor.VarastoStore.WinService.exe.config");
            if (!File.Exists(varastoAppConfigPath))
            {
                LogWarning("App.Config: File not found at {0}", varastoAppConfigPath);
                return false;
            }

            var varastoAppConfigFile = File.ReadAllText(varastoAppConfigPath);
            var xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(varastoAppConfigFile);
            var connectionStringNode = xmlDoc.SelectSingleNode("//configuration/appSettings/add[@key='connectionString']");

            if (connectionStringNode != null)
            {
                // A node without a "value" attribute makes this indexer return null and the .Value
                // access throw, which also ends in Execute's catch.
                var encryptedConnectionString = connectionStringNode.Attributes["value"].Value;
                connectionString = DecryptConnectionString(encryptedConnectionString);
                return true;
            }

            connectionStringNode = xmlDoc.SelectSingleNode("//configuration/connectionStrings/add[@name='DefaultConnection']");
            if (connectionStringNode != null)
            {
                connectionString = connectionStringNode.Attributes["connectionString"].Value;
                return true;
            }

            LogWarning("App.Config: Could not find connection string");

            return false;
        }

        private bool GetConnectionStringV13(string connectorLocation, out string connectionString)
        {
            try
            {
                // The iConnector file sits in a ConfigParameters subfolder of the same service
                // location.
                var iConnectorConfigFile = Path.Combine(connectorLocation, "ConfigParameters", "iConnectorConfig.enc");

                if (File.Exists(iConnectorConfigFile))
                {
                    // Decryption and JSON errors throw here and are caught below, so this method
                    // reports failure only through false and the log.
                    var settings = JsonConvert.DeserializeObject<ConnectorSettings>(DecryptConnectorString(File.ReadAllText(iConnectorConfigFile)));
                    if(settings != null && settings.DomainConfiguration != null && settings.DomainConfiguration.Any())
                    {
                        // Only the first enumerated domain is used; any further domains in the
                        // file are ignored.
                        var domainConfig = settings.DomainConfiguration.FirstOrDefault().Value;
                        if (domainConfig != null)
                        {
                            // Example: Server "srv\inst", DatabaseName "db", user "u", password
                            // "p" give "Data source=srv\inst; Initial Catalog=db;User
                            // ID=u;Password=p;TrustServerCertificate=true".
                            var sb = new StringBuilder();
                            sb.Append("Data source=");
                            sb.Append(domainConfig.Server);
                            sb.Append("; Initial Catalog=");
                            sb.Append(domainConfig.DatabaseName);
                            sb.Append(";User ID=");
                            sb.Append(domainConfig.UserName);
                            sb.Append(";Password=");
                            sb.Append(domainConfig.Password);
                            sb.Append(";TrustServerCertificate=true");
                            connectionString = sb.ToString();
                            return true;
                        }
                    }
                    
                    // Log detailed error info for debugging
                    if (settings == null)
                    {
                        LogError("iConnectorConfig: Deserialization failed");
                    }
                    else if (settings.DomainConfiguration == null || !settings.DomainConfiguration.Any())
                    {
                        LogError("iConnectorConfig: DomainConfiguration is null or empty");
                    }
                    else
                    {
                        // Reached when the first entry exists but its value is null.
                        LogError("iConnectorConfig: Could not find valid domain configuration");
                    }
                    
                    connectionString = null;
                    return false;
                }
                else
                {
                    LogError("iConnectorConfig: File not found at {0}", iConnectorConfigFile);
                    connectionString = null;
                    return false;
                }
            }
            catch(Exception ex)
            {
                connectionString = null;
                LogError(ex, "iConnectorConfig: Unable to get connection string");
                return false;
            }
        }

        /// <summary>
        /// Reads only the first row of the stored procedure result for section KONFIG; no row
        /// leaves Nip, PsId and KolexServer null yet still returns true. A missing column makes
        /// GetOrdinal throw and a non-string column makes GetString throw, both ending in the catch
        /// with false. kolexSettings is always a non-null object, even on failure.
        /// </summary>
        private bool GetKolexConfig(string connectionString, string kolexInstanceIdFileName, bool isTest, out string domainDataSource, out KolexSettings kolexSettings)
        {
            kolexSettings = new KolexSettings();

            try
            {
                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();

                    using (SqlCommand command = new SqlCommand("dbo.KHS_GH_DANE_ZWROC", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("SEKCJA", "KONFIG");

                        SqlDataReader reader = command.ExecuteReader();

                        if (reader.Read())
                        {
                            var ordNip = reader.GetOrdinal("NIP");
                            var ordIdPs = reader.GetOrdinal("ID_PS");
                            var ordKolexSerwer = reader.GetOrdinal("KOLEX_SERWER");
                            kolexSettings.Nip = reader.IsDBNull(ordNip) ? null : reader.GetString(ordNip);
                            kolexSettings.PsId = reader.IsDBNull(ordIdPs) ? null : reader.GetString(ordIdPs);
                            // DBNull becomes null for each of the three columns, so callers must
                            // allow null Nip and PsId.
                            kolexSettings.KolexServer = reader.IsDBNull(ordKolexSerwer) ? null : reader.GetString(ordKolexSerwer);

                            if (kolexSettings.KolexServer == null)
                            {
                                LogWarning("Baza Kolex - używamy tego samego serwera co dla stanów magazynowych");
                                // Falls back to the server named in the connection string, so
                                // Kolex is assumed to live on the same SQL Server as the stock
                                // database.
                                kolexSettings.KolexServer = connection.DataSource;
                            }
                        }
                    }

                    // Taken from the open connection so the published DomainDataSource is the
                    // server actually connected to, not the raw connection string.
                    domainDataSource = connection.DataSource;
                    connection.Close();
                }

                // This helper swallows its own errors, so a missing or unreadable data file leaves
                // the credential fields null without failing this method.
                GetKolexDataFromFile(kolexSettings);
                GetAndValidateKolexInstanceId(kolexSettings, kolexInstanceIdFileName);
                TestProtect(kolexSettings, isTest);

                return true;
            }
            catch (Exception ex)
            {
                LogError(ex.Message);
                domainDataSource = null;
                return false;
            }
        }

        /// <summary>
        /// Copies only the five credential fields into kolexSettings; Nip, PsId and KolexServer
        /// from the database always take precedence over any stored copies.
        /// </summary>
        private void GetKolexDataFromFile(KolexSettings kolexSettings)
        {
            try
            {
                if (File.Exists(KOLEX_MIGRATION_DATA_FILE))
                {
                    // Reads the same "privatekey" resource that the generated Resources.privatekey
                    // property exposes.
                    var privatekey = (new ResourceManager("Dravodor.AutoUpdater.VarastoStoreConfigModules.Properties.Resources", typeof(GetConfigModule).Assembly)).GetString("privatekey");
                    var dataStr = File.ReadAllText(KOLEX_MIGRATION_DATA_FILE);
                    var data = JsonConvert.DeserializeObject<KolexSettings>(HybridDecryption.Decrypt(dataStr, privatekey));

                    kolexSettings.KolexDbUser = data.KolexDbUser;
                    kolexSettings.KolexDbPass = data.KolexDbPass;
                    kolexSettings.KolexWsUser = data.KolexWsUser;
                    kolexSettings.KolexWsPass = data.KolexWsPass;
                    kolexSettings.KolexWsUrl = data.KolexWsUrl;

                    // Serializes the merged object as it stands now, including the database
                    // values; InstanceId is still null because the instance id is read later.
                    var json = JsonConvert.SerializeObject(kolexSettings);
                    var encrypted = EncryptString(json);

                    File.WriteAllText(KOLEX_DATA_FILE, encrypted);
                    // Deletion comes after the write, so if writing the new file throws, the
                    // migration file stays and the migration is retried on the next run.
                    DeleteFile(KOLEX_MIGRATION_DATA_FILE);
                }
                else
                {
                    // A missing KOLEX_DATA_FILE throws here and is only logged; a JSON "null"
                    // payload makes data null and the copies below throw into the same catch.
                    var data = JsonConvert.DeserializeObject<KolexSettings>(DecryptString(File.ReadAllText(KOLEX_DATA_FILE)));

                    kolexSettings.KolexDbUser = data.KolexDbUser;
                    kolexSettings.KolexDbPass = data.KolexDbPass;
                    kolexSettings.KolexWsUser = data.KolexWsUser;
                    kolexSettings.KolexWsPass = data.KolexWsPass;
                    kolexSettings.KolexWsUrl = data.KolexWsUrl;
                }
            }
            catch (Exception ex)
            {
                LogError(ex, "Unable to read kolex data from file");
            }
        }

        /// <summary>
        /// Reverses EncryptString: DPAPI at machine scope with the processor-id DeviceId string,
        /// UTF-8 encoded, as entropy, so the file only opens on a machine producing the same ID.
        /// </summary>
        private static string DecryptString(string input)
        {
            var encrypted = Convert.FromBase64String(input);
            var keyBytes = Encoding.UTF8.GetBytes(new DeviceIdBuilder().OnWindows(w => w.AddProcessorId()).ToString());
            var decoded = ProtectedData.Unprotect(encrypted, keyBytes, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(decoded);
        }

        /// <summary>
        /// iConnectorConfig.enc is written by the VarastoStore service (its SecurityUtils): entropy
        /// from the motherboard serial, text in the system code page.
        /// </summary>
        private static string DecryptConnectorString(string input)
        {
            // Unlike DecryptString, the entropy comes from the motherboard serial and both entropy
            // and text use Encoding.Default, so the two decrypt helpers are not interchangeable.
            var keyBytes = Encoding.Default.GetBytes(new DeviceIdBuilder().OnWindows(w => w.AddMotherboardSerialNumber()).ToString());
            var decoded = ProtectedData.Unprotect(Convert.FromBase64String(input), keyBytes, DataProtectionScope.LocalMachine);
            return Encoding.Default.GetString(decoded);
        }

        /// <summary>
        /// Counterpart of DecryptString; output is base64 so it can be stored with
        /// File.WriteAllText.
        /// </summary>
        private static string EncryptString(string input)
        {
            byte[] inputBytes = Encoding.UTF8.GetBytes(input);
            var keyBytes = Encoding.UTF8.GetBytes(new DeviceIdBuilder().OnWindows(w => w.AddProcessorId()).ToString());
            byte[] encrypted = ProtectedData.Protect(inputBytes, keyBytes, DataProtectionScope.LocalMachine);
            return Convert.ToBase64String(encrypted);
        }

        /// <summary>
        /// With isTest and a non-blank PsId, appends the machine name, e.g. "12345" on machine
        /// "PC01" becomes "12345_PC01", so test runs get a distinct PS_ID.
        /// </summary>
        private void TestProtect(KolexSettings kolexSettings, bool isTest)
        {
            if (kolexSettings != null && isTest && !string.IsNullOrWhiteSpace(kolexSettings.PsId))
            {
                kolexSettings.PsId = $"{kolexSettings.PsId}_{Environment.MachineName}";
                LogInfo($"Using test protect PS_ID: {kolexSettings.PsId}");
            }

            // Reached even when isTest is false; a null PsId from the database is left as it is.
            if (kolexSettings.PsId?.Length > MAX_ID_LENGTH)
            {
                LogWarning($"PS_ID exceeds {MAX_ID_LENGTH} chars. Original was: {kolexSettings.PsId}. Cutting...");
                // Keeps the first 64 characters, e.g. a 70-character PS_ID loses its last 6, which
                // can cut off part of the test suffix.
                kolexSettings.PsId = kolexSettings.PsId.Substring(0, MAX_ID_LENGTH);
                LogWarning($"PS_ID exceeds {MAX_ID_LENGTH} chars. After cutting: {kolexSettings.PsId}");
            }
        }

        /// <summary>
        /// A missing file or unparsable content leaves InstanceId null without logging; a parsed
        /// empty GUID is stored but Execute does not publish it.
        /// </summary>
        private static void GetAndValidateKolexInstanceId(KolexSettings kolexSettings, string kolexInstanceIdFileName)
        {
            if (kolexSettings != null)
            {
                if (File.Exists(kolexInstanceIdFileName))
                {
                    if (Guid.TryParse(File.ReadAllText(kolexInstanceIdFileName), out var instanceId))
                    {
                        kolexSettings.InstanceId = instanceId;
                    }
                }
            }
        }

        /// <summary>
        /// Decrypts with PKCS#1 v1.5 padding (fOAEP false) using an XML-format private key embedded
        /// as a manifest resource; the imported key replaces the one the 4096-bit constructor sets
        /// up. Errors are logged and rethrown, reaching Execute's catch.
        /// </summary>
        private string DecryptConnectionString(string encryptedConnectionString)
        {
            try
            {
                using (var rsa = new RSACryptoServiceProvider(4096))
                {
                    Assembly asm = GetType().Assembly;
                    string privateXmlKey = null;

                    using (Stream stream = asm.GetManifestResourceStream("Dravodor.AutoUpdater.VarastoStoreConfigModules.private.key"))
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        privateXmlKey = reader.ReadToEnd();
                    }

                    rsa.FromXmlString(privateXmlKey);

                    var bytes = rsa.Decrypt(Convert.FromBase64String(encryptedConnectionString), false);
                    return Encoding.UTF8.GetString(bytes);
                }
            }
            catch (Exception ex)
            {
                LogError(ex.Message);
                throw;
            }
        }
    }
}
