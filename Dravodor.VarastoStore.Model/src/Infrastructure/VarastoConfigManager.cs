/*
 * Loads connector settings from an encrypted JSON file in the ConfigParameters folder under the
 * working directory, after first running a config migration. The constructor's order matters:
 * migration runs before the first load and receives this manager while ConnectorSettings is still
 * null.
 */
using Dravodor.VarastoStore.Model.Infrastructure.Services;
using Dravodor.VarastoStore.Settings;
using Newtonsoft.Json;
using NLog;
using System;
using System.IO;

namespace Dravodor.VarastoStore.Model.Infrastructure
{
    public class VarastoConfigManager : IVarastoConfigManager
    {
        private readonly ILogger logger;
        private static readonly string iConnectorConfigFileName = "iConnectorConfig.enc";
        private static readonly string configFolder = "ConfigParameters";
        /// <summary>
        /// Resolved once, when the type is first used, against the working directory at that
        /// moment.
        /// </summary>
        private static readonly string configFullPath = Path.Combine(Directory.GetCurrentDirectory(), configFolder, iConnectorConfigFileName);

        public ConnectorSettings ConnectorSettings { get; private set; }

        public VarastoConfigManager(ILogger logger)
        {
            this.logger = logger;

            var migrationService = new ConfigMigrationService(logger, this);
            migrationService.Migrate();

            ReloadConfiguration();
        }

        public void ReloadConfiguration()
        {
            try
            {
                var data = File.ReadAllText(configFullPath);
                // The file is read, decrypted, then deserialized. If any step fails, the error is
                // logged and rethrown and ConnectorSettings keeps its previous value, which is
                // null on the first load, so the constructor throws.
                ConnectorSettings = JsonConvert.DeserializeObject<ConnectorSettings>(SecurityUtils.DecryptString(data, true));
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Cannot read the config file");
                throw;
            }
        }
    }
}
