/*
 * Migrates connector configuration from older on-disk formats into the encrypted settings file
 * under ConfigParameters in the working directory. The constructor removes empty instancesEnc
 * entries from the backed-up old exe config and then opens that backup, if it exists, for the
 * later steps. Migrate runs three stages in order, each of which may rewrite the encrypted file.
 * The first builds it from the old exe config when neither it nor config.json exists. The second
 * re-encrypts it and fills settings from config.json. The third merges Kolex data from a separate
 * encrypted file, which it then deletes. The later stages log failures and return false, but the
 * first stage can throw.
 */
using Dravodor.VarastoStore.Model.Infrastructure.Exceptions;
using Dravodor.VarastoStore.Model.Infrastructure.Services;
using Dravodor.VarastoStore.Model.Services;
using Dravodor.VarastoStore.Settings;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Dravodor.VarastoStore.Model.Infrastructure.Services
{
    internal class ConfigMigrationService
    {
        private static readonly string iConnectorConfigFileName = "iConnectorConfig.enc";
        private static readonly string configFolder = "ConfigParameters";
        /// <summary>
        /// Matches an add element for key instancesEnc whose value is empty or only whitespace,
        /// allowing whitespace around the attributes; the named group captures nothing.
        /// </summary>
        private readonly Regex invalidInstancesEncEntryRegex = new Regex("(?<match>)<add(\\s)*key=\"instancesEnc\"(\\s)*value=\"(\\s)*\"(\\s)*/>");
        private static readonly string kolexDataFile = "KolexData.enc";
        /// <summary>
        /// These static paths are fixed against the current directory when the class is first used,
        /// so later directory changes do not move them.
        /// </summary>
        private static readonly string kolexDataFullPath = Path.Combine(Directory.GetCurrentDirectory(), kolexDataFile);
        /// <summary>
        /// Requires the keys in exactly this order and spelling, each optionally preceded by one
        /// space: "Data Source=srv; Initial Catalog=db; User ID=u; Password=p" yields server srv,
        /// database db, user u and password p, while any other order or extra key fails to match.
        /// </summary>
        private readonly Regex csRegex = new Regex("^(\\ ){0,1}Data\\ Source=(?<server>(.)*);(\\ ){0,1}Initial\\ Catalog=(?<database>(.)*);(\\ ){0,1}User\\ ID=(?<user>(.)*);(\\ ){0,1}Password=(?<password>(.)*)$");

        /// <summary>
        /// Instance name given to the single instance produced when only a connection string is
        /// available.
        /// </summary>
        private const string DefaultName = "1";
        private readonly ILogger logger;
        private readonly IVarastoConfigManager varastoConfigManager;
        /// <summary>
        /// Stays null when no backup file existed at construction time.
        /// </summary>
        private readonly System.Configuration.Configuration oldConfigurationInstance;
        private static readonly string oldConfigurationBackupFile = "Dravodor.VarastoStore.WinService.exe.config.bak";

        private static readonly string configFullPath = Path.Combine(Directory.GetCurrentDirectory(), configFolder, iConnectorConfigFileName);
        private static readonly string oldConfigurationBackupFullPath = Path.Combine(Directory.GetCurrentDirectory(), oldConfigurationBackupFile);

        /// <summary>
        /// The cleanup runs before the backup is opened, so the loaded configuration reflects the
        /// cleaned text rather than the empty instancesEnc entries.
        /// </summary>
        public ConfigMigrationService(ILogger logger, IVarastoConfigManager varastoConfigManager)
        {
            this.logger = logger;
            this.varastoConfigManager = varastoConfigManager;

            FixDuplicatedInstancesEnc();

            ExeConfigurationFileMap exeFileMap = new ExeConfigurationFileMap { ExeConfigFilename = oldConfigurationBackupFullPath };
            if (File.Exists(oldConfigurationBackupFullPath))
            {
                oldConfigurationInstance = ConfigurationManager.OpenMappedExeConfiguration(exeFileMap, ConfigurationUserLevel.None);
            }
        }

        /// <summary>
        /// Removes every empty instancesEnc entry and rescans from the start after each removal,
        /// because removing text shifts the indexes; two such entries give a count of 2, one
        /// warning and one rewrite. It returns true only when the file was rewritten, and any I/O
        /// error is logged and reported as false.
        /// </summary>
        private bool FixDuplicatedInstancesEnc()
        {
            if (!File.Exists(oldConfigurationBackupFullPath))
            {
                return false;
            }

            try
            {
                var input = File.ReadAllText(oldConfigurationBackupFullPath);

                var match = invalidInstancesEncEntryRegex.Match(input);
                int removedDuplicates = 0;
                while (match.Success)
                {
                    input = input.Remove(match.Index, match.Length);
                    match = invalidInstancesEncEntryRegex.Match(input);
                    removedDuplicates++;
                }

                if (removedDuplicates > 0)
                {
                    logger.Warn("Duplicated instancesEnc {RemovedDuplicatesCount} entries found in config file. Fixed.", removedDuplicates);
                    File.WriteAllText(oldConfigurationBackupFullPath, input);
                    return true;
                }

                return false;
            }
            catch (Exception e)
            {
                logger.Error(e, "Error while fixing duplicated instancesEnc");

                return false;
            }
        }

        /// <summary>
        /// Attempts to migrate previous connector configs to the new one.
        /// </summary>
        /// <returns>True if any migration took place, false otherwise.</returns>
        public bool Migrate()
        {
            // The non-short-circuiting | makes every stage run even after an earlier one returns
            // true; with || the later stages would be skipped.
            bool runMigration = false;
            runMigration = runMigration | Migrate_v08_v10();
            runMigration = runMigration | Migrate_v10_v12();
            runMigration = runMigration | Migrate_v12_v13();
            return runMigration;
        }

        /// <summary>
        /// Runs only on a first upgrade from the old exe config: it reads the connection string,
        /// then the instance list, splits that into instances and writes the new encrypted file,
        /// and any exception along the way propagates.
        /// </summary>
        private bool Migrate_v08_v10()
        {
            if (ShouldMigrateFromOldConnector)
            {
                logger.Info("Migration from 0.8.x to 1.0 - start");
                string connectionString = InitializeConnectionString();
                string instancesString = this.GetInstancesString(connectionString);

                var dictConnections = this.GenerateInstances(connectionString, instancesString);

                MigrateAndSaveToEncryptedConfig(connectionString, dictConnections);

                logger.Info("Migration from 0.8.x to 1.0 - done");

                return true;
            }

            return false;
        }

        /// <summary>
        /// Re-encryption always runs first, so the settings read by MigrateConfigJson decrypt with
        /// the current method; only the config.json step decides the return value.
        /// </summary>
        private bool Migrate_v10_v12()
        {
            logger.Info("Migraton from 1.0 and 1.1 to 1.2 - start");

            MigrateEncryptedConfigs();

            bool migrationWasDone = MigrateConfigJson();

            logger.Info("Migraton from 1.0 and 1.1 to 1.2 - done");

            return migrationWasDone;
        }


        private bool Migrate_v12_v13()
        {
            logger.Info("Migraton from 1.2 to 1.3 - start");

            var migrationWasDone = MigrateKolexData();

            logger.Info("Migraton from 1.2 to 1.3 - done");

            return migrationWasDone;
        }

        /// <summary>
        /// Needs both the encrypted settings and the Kolex data file; without either, nothing
        /// happens and false is returned.
        /// </summary>
        private bool MigrateKolexData()
        {
            if (!File.Exists(configFullPath) || !File.Exists(kolexDataFullPath))
            {
                return false;
            }

            try
            {
                var encryptedSettingsStr = File.ReadAllText(configFullPath);
                var connectorSettings = JsonConvert.DeserializeObject<ConnectorSettings>(SecurityUtils.DecryptString(encryptedSettingsStr, false));

                // This is true only when the settings deserialized to an object and the Kolex user
                // or password is blank, so null settings or already filled credentials end the
                // step before any field is overwritten.
                bool isKolexDataEmpty = connectorSettings != null && (string.IsNullOrWhiteSpace(connectorSettings.KolexWsUser) || string.IsNullOrWhiteSpace(connectorSettings.KolexWsPassword));
                if (!isKolexDataEmpty)
                {
                    return false;
                }

                var kolexSettingsEncStr = File.ReadAllText(kolexDataFullPath);
                // The private key PEM comes from the assembly's resources under the name
                // privatekey and is used for hybrid decryption of the data file.
                var privateKeyPem = new System.Resources.ResourceManager("Dravodor.VarastoStore.Model.Properties.Resources", typeof(ConfigMigrationService).Assembly).GetString("privatekey");
                var kolexSettings = JsonConvert.DeserializeObject<DOs.KolexSettings>(HybridDecryption.Decrypt(kolexSettingsEncStr, privateKeyPem));


                // KolexWsPass and KolexDbPass map to properties named with Password; the other
                // fields copy by the same name.
                connectorSettings.KolexWsUser = kolexSettings.KolexWsUser;
                connectorSettings.KolexWsPassword = kolexSettings.KolexWsPass;
                connectorSettings.KolexWsUrl = kolexSettings.KolexWsUrl;
                connectorSettings.KolexDbUser = kolexSettings.KolexDbUser;
                connectorSettings.KolexDbPassword = kolexSettings.KolexDbPass;

                encryptedSettingsStr = SecurityUtils.EncryptString(JsonConvert.SerializeObject(connectorSettings));
                File.WriteAllText(configFullPath, encryptedSettingsStr);

                // The data file is deleted only after the new settings were written, and a failed
                // deletion does not change the true result.
                SafeDeleteKolexDataFile();

                return true;
            }
            catch (Exception e)
            {
                logger.Error(e, "Unable to migrate from v.1.2 to v.1.3");
                return false;
            }
        }

        /// <summary>
        /// Logs and swallows any deletion error, so it never throws to its caller.
        /// </summary>
        private void SafeDeleteKolexDataFile()
        {
            try
            {
                if (File.Exists(kolexDataFullPath))
                {
                    logger.Info("Deleting migration file");
                    File.Delete(kolexDataFullPath);
                    logger.Info("Deleted migration file");
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Error while deleting {0} file", kolexDataFullPath);
            }
        }

        private static bool ShouldMigrateFromOldConnector
        {
            get
            {
                // config.json is looked up relative to the process's current directory; the old
                // connector path is taken only when the backup exists and neither newer config is
                // present.
                return !File.Exists(configFullPath) && !File.Exists("config.json") && File.Exists(oldConfigurationBackupFullPath);
            }
        }

        #region Migration from 0.8.x
        /// <summary>
        /// An encrypted connectionString app setting takes precedence and is decrypted with the old
        /// utilities by blocking on the async call; otherwise the DefaultConnection connection
        /// string is used, and with neither, or with no backup loaded, it throws.
        /// </summary>
        private string InitializeConnectionString()
        {
            if (oldConfigurationInstance?.AppSettings.Settings["connectionString"] != null)
            {
                return SecurityUtilsOld.DecryptStringAsync(oldConfigurationInstance?.AppSettings.Settings["connectionString"].Value, false).GetAwaiter().GetResult();
            }

            var connStr = oldConfigurationInstance?.ConnectionStrings.ConnectionStrings["DefaultConnection"];

            if (connStr != null)
            {
                return connStr.ConnectionString;
            }

            throw new VarastoStoreException("Missing connection string in config file");
        }

        /// <summary>
        /// Precedence is decrypted instancesEnc, then plain instances, then a single instance built
        /// from the connection string. Empty instancesEnc entries were removed in the constructor,
        /// so they fall through to the later sources instead of being decrypted. A blank result
        /// throws.
        /// </summary>
        private string GetInstancesString(string connectionString)
        {
            string instancesString = null;
            if (oldConfigurationInstance.AppSettings.Settings["instancesEnc"] != null)
            {
                instancesString = SecurityUtilsOld.DecryptStringAsync(oldConfigurationInstance.AppSettings.Settings["instancesEnc"].Value, false).GetAwaiter().GetResult();
            }
            else if (oldConfigurationInstance.AppSettings.Settings["instances"] != null)
            {
                instancesString = oldConfigurationInstance.AppSettings.Settings["instances"].Value;
            }
            else
            {
                instancesString = GenerateInstanceFromConnectionString(connectionString);
            }

            if (string.IsNullOrWhiteSpace(instancesString))
            {
                throw new VarastoStoreException("Missing instances config");
            }

            return instancesString;
        }

        /// <summary>
        /// Builds the pipe-separated triple for the default instance: "Data Source=srv;Initial
        /// Catalog=db;User ID=u;Password=p" gives "1|srv|db", and a non-matching string throws.
        /// </summary>
        private string GenerateInstanceFromConnectionString(string connectionString)
        {
            var match = csRegex.Match(connectionString);
            if (match.Success)
            {
                var sb = new StringBuilder();

                sb.Append(DefaultName);
                sb.Append("|");
                sb.Append(match.Groups["server"].Value);
                sb.Append("|");
                sb.Append(match.Groups["database"].Value);

                return sb.ToString();
            }
            throw new VarastoStoreException("Unable to parse connection string");
        }
        // InstanceName, Server, Database
        private Dictionary<string, DbInfo> GenerateInstances(string connectionString, string instancesString)
        {
            // The connection string must match even when instancesString is given, since only the
            // else branch uses its groups; a mismatch throws ArgumentException.
            var matchConnectionString = csRegex.Match(connectionString);
            if (!matchConnectionString.Success)
            {
                throw new ArgumentException("Invalid connection string");
            }

            var dictConnections = new Dictionary<string, DbInfo>();

            if (!string.IsNullOrWhiteSpace(instancesString))
            {
                // sample here is: 1|localhost|iconnectordb_1|3|localhost|iconnectordb_3|5|localhost|iconnectordb_5
                var tokens = instancesString.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

                // if total length of all tokens wasn't divisible by 3, then the input was incorrect
                if (tokens.Length % 3 != 0)
                {
                    throw new ArgumentException("Invalid config format");
                }

                // generate config 
                for (var i = 0; i < tokens.Length / 3; i++)
                {
                    var startIndex = i * 3;
                    var instanceName = tokens[startIndex];
                    var server = tokens[startIndex + 1];
                    var db = tokens[startIndex + 2]; //catalog

                    var dbInfo = new DbInfo(instanceName, server, db);
                    // Dictionary.Add throws ArgumentException on a repeated instance name, so
                    // "1|a|x|1|b|y" aborts the migration.
                    dictConnections.Add(instanceName, dbInfo);
                }
            }
            else
            {
                var dbInfo = new DbInfo(DefaultName, matchConnectionString.Groups["server"].Value, matchConnectionString.Groups["database"].Value);
                dictConnections.Add(dbInfo.InstanceName, dbInfo);
            }

            return dictConnections;
        }

        private void MigrateAndSaveToEncryptedConfig(string connectionString, Dictionary<string, DbInfo> dictConnections)
        {
            try
            {
                logger.Info("Migration config in progress...");

                // A missing isProduction falls back to "false", and an unparsable value leaves the
                // out variable false; bool.TryParse accepts "True" or "true".
                bool.TryParse(oldConfigurationInstance.AppSettings.Settings["isProduction"]?.Value ?? "false", out var isProductionOldConfigValue);
                var apiUrl = oldConfigurationInstance.AppSettings.Settings["baseUrl"]?.Value;
                var secretKey = oldConfigurationInstance.AppSettings.Settings["secretKey"]?.Value;

                // The production flag alone picks the OAuth URL and the environment name; OAuth
                // login and password are left null.
                var connectorSettings = new ConnectorSettings
                {
                    IsProduction = isProductionOldConfigValue,
                    OAuthUrl = isProductionOldConfigValue ? "https://connect.dravodor.pl" : "https://iconnectortest.dravodor.pl",
                    Environment = isProductionOldConfigValue ? "production" : "stage",
                    OAuthLogin = null,
                    OAuthPassword = null,
                    OAuthLoginPrefix = "iConnector",
                    IdentityProvider = IdentityProviderType.ClientCredentials,
                    DisableClientRegistration = false,
                    Scopes = "VarastoStore",
                    ApiUrl = apiUrl,
                    SecretKey = secretKey
                };

                // Every migrated instance gets the user and password from this one connection
                // string; only server and database vary per instance.
                var matchConnectionString = csRegex.Match(connectionString);
                if (!matchConnectionString.Success)
                {
                    throw new VarastoStoreException("Failed to match connection string");
                }

                foreach (var kv in dictConnections)
                {
                    DomainConfig domainConfig = new DomainConfig
                    {
                        Id = Guid.NewGuid(),
                        Provider = DomainProvider.Wfirma,
                        ServerType = DomainServerType.SqlServer,

                        InstanceName = kv.Key,
                        Server = kv.Value.Server,
                        DatabaseName = kv.Value.Database,
                        UserName = matchConnectionString.Groups["user"].Value,
                        Password = matchConnectionString.Groups["password"].Value,
                    };

                    connectorSettings.DomainConfiguration.Add(domainConfig.InstanceName, domainConfig);

                    logger.Info("Migrated instance {InstanceName}", domainConfig.InstanceName);
                }

                var jsonObj = JsonConvert.SerializeObject(connectorSettings);
                // Creates the ConfigParameters folder first, since WriteAllText does not create
                // missing directories.
                Directory.CreateDirectory(Path.GetDirectoryName(configFullPath) ?? string.Empty);
                File.WriteAllText(configFullPath, SecurityUtils.EncryptString(jsonObj));

                logger.Info("Successfully migrated {DomainConfigurationCount} instances & {ParametersCount} parameters.", connectorSettings.DomainConfiguration.Count, connectorSettings.Parameters.Count);
            }
            catch (Exception e)
            {
                logger.Error(e, "Migration failed");
                // Rethrows after logging, so a failed first-time migration stops Migrate instead
                // of continuing with later stages.
                throw;
            }
        }
        #endregion

        /// <summary>
        /// Treats any failure to decrypt the existing file with the current method as a sign of the
        /// older format; a missing file means nothing to migrate.
        /// </summary>
        private bool ShouldMigrateFromPreviousEncryptionMethod
        {
            get
            {
                if (!File.Exists(configFullPath))
                    return false;

                try
                {
                    SecurityUtils.DecryptString(File.ReadAllText(configFullPath), false);
                    return false;
                }
                catch
                {
                    logger.Error("Migration: The config file is not in 1.2 version. Migration proceeds");
                    return true;
                }
            }
        }

        private bool ShouldMigrateConfigJson
        {
            get
            {
                // Migration from config.json is needed when the encrypted file is missing or the
                // loaded settings have a blank OAuth URL.
                return !File.Exists(configFullPath) || string.IsNullOrWhiteSpace(this.varastoConfigManager.ConnectorSettings.OAuthUrl);
            }
        }

        private void MigrateEncryptedConfigs()
        {
            if (!ShouldMigrateFromPreviousEncryptionMethod)
                return;

            try
            {
                var encStr = File.ReadAllText(configFullPath);

                // This backup path is relative, so it resolves against the current directory at
                // call time.
                File.WriteAllText(Path.Combine(configFolder, "iConnectorConfig_old1.enc"), encStr);

                // The old utilities decrypt with true, the current ones re-encrypt; a failure here
                // is logged and the original file stays unchanged.
                var decryptedConfig = SecurityUtilsOld.DecryptStringAsync(encStr, true).GetAwaiter().GetResult();
                var newEncStr = SecurityUtils.EncryptString(decryptedConfig);

                File.WriteAllText(configFullPath, newEncStr);
            }
            catch (Exception e)
            {
                logger.Error(e, "Unable to migrate encrypted configs");
            }
        }

        private bool MigrateConfigJson()
        {
            // Loads settings only if none are loaded and the file exists, so the check below sees
            // the freshly re-encrypted file.
            if (this.varastoConfigManager.ConnectorSettings == null && File.Exists(configFullPath))
            {
                this.varastoConfigManager.ReloadConfiguration();
            }

            if (!ShouldMigrateConfigJson)
            {
                return false;
            }

            try
            {
                string jsonText = File.ReadAllText("config.json");
                var jsonObj = Newtonsoft.Json.Linq.JObject.Parse(jsonText);

                var appSettings = jsonObj.GetValue("AppSettings");

                // Existing settings are updated in place so their other fields survive; a new
                // object is used only when none are loaded.
                var settings = this.varastoConfigManager.ConnectorSettings ?? new ConnectorSettings();

                settings.Environment = appSettings.Value<string>("environment");
                settings.OAuthUrl = appSettings.Value<string>("oAuthBaseUrl");
                settings.OAuthLoginPrefix = appSettings.Value<string>("oAuthLoginPrefix");
                settings.Scopes = appSettings.Value<string>("scopes");
                settings.DisableClientRegistration = appSettings.Value<bool>("disableClientRegistration");
                // Falls back to ClientCredentials both when the text does not parse and when it
                // parses to the enum's default value.
                if (Enum.TryParse<IdentityProviderType>(appSettings.Value<string>("identityProvider"), out var identityProvider))
                {
                    settings.IdentityProvider = identityProvider == default(IdentityProviderType) ? IdentityProviderType.ClientCredentials : identityProvider;
                }
                else
                {
                    settings.IdentityProvider = IdentityProviderType.ClientCredentials;
                }

                bool.TryParse(oldConfigurationInstance.AppSettings.Settings["isProduction"]?.Value ?? "false", out var isProductionOldConfigValue);
                var apiUrl = oldConfigurationInstance.AppSettings.Settings["baseUrl"]?.Value;
                var secretKey = oldConfigurationInstance.AppSettings.Settings["secretKey"]?.Value;

                settings.IsProduction = isProductionOldConfigValue;
                settings.ApiUrl = apiUrl;
                settings.SecretKey = secretKey;

                var res = JsonConvert.SerializeObject(settings);
                // kopia bezpieczeństwa na wypadek błędu
                try
                {
                    // File.Copy does not overwrite, so when iConnectorConfig_old2.enc already
                    // exists, or the source file is missing, the copy fails; that failure is only
                    // logged and the write below still proceeds.
                    File.Copy(configFullPath, Path.Combine(configFolder, "iConnectorConfig_old2.enc"));
                }
                catch (Exception e)
                {
                    logger.Error(e, "Blad przy kopii zapasowej konfiga");
                }

                var encryptedStr = SecurityUtils.EncryptString(res);
                File.WriteAllText(configFullPath, encryptedStr);

                return true;
            }
            catch (Exception e)
            {
                logger.Error(e, "Błąd podczas migracji config.json do connector settings");

                return false;
            }
        }
    }
}
