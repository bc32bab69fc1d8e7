/*
 * Supplies OAuth credentials by reading and decrypting the connector settings file on every call,
 * synchronously or asynchronously. Both paths share one helper that builds credentials from the
 * OAuth login and password and flags them as changed when they differ from the previous read. That
 * previous value is kept in instance state between calls.
 */
using Dravodor.VarastoStore.Model.Entities;
using Dravodor.VarastoStore.Settings;
using Newtonsoft.Json;
using Dravodor.VarastoStore.PluginInterface;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Dravodor.VarastoStore.Model.Infrastructure.Services
{
    public class UserCredentialsIdentityProvider : IIdentityProviderService
    {
        private static readonly string iConnectorConfigFileName = "iConnectorConfig.enc";
        private static readonly string configFolder = "ConfigParameters";
        private static readonly string configFullPath = Path.Combine(Directory.GetCurrentDirectory(), configFolder, iConnectorConfigFileName);

        /// <summary>
        /// Last credentials returned by either Get method; it starts null, so the first read always
        /// counts as changed.
        /// </summary>
        private VarastoCredentials previousCredentials;

        public UserCredentialsIdentityProvider()
        {
        }

        public VarastoCredentials GetCredentials()
        {
            ConnectorSettings connectorSettingsDto = JsonConvert.DeserializeObject<ConnectorSettings>(SecurityUtils.DecryptString(File.ReadAllText(configFullPath), true));

            return CreateVarastoCredentialsInternal(connectorSettingsDto);
        }

        public async Task<VarastoCredentials> GetCredentialsAsync(CancellationToken cancellationToken)
        {
            ConnectorSettings connectorSettingsDto = JsonConvert.DeserializeObject<ConnectorSettings>(SecurityUtils.DecryptString(await ReadAllTextAsync(configFullPath).ConfigureAwait(false), true));

            return CreateVarastoCredentialsInternal(connectorSettingsDto);
        }

        /// <summary>
        /// Equality covers username and password only: the first call, with no previous value, sets
        /// ChangedSinceLastTime, and a later call with the same pair leaves it false. The new
        /// object replaces the previous one in either case.
        /// </summary>
        private VarastoCredentials CreateVarastoCredentialsInternal(ConnectorSettings connectorSettings)
        {
            var credentials = new VarastoCredentials(connectorSettings.OAuthLogin, connectorSettings.OAuthPassword);

            if (!credentials.Equals(previousCredentials))
            {
                credentials.ChangedSinceLastTime = true;
            }

            previousCredentials = credentials;

            return credentials;
        }

        /// <summary>
        /// Opens the file read-only with FileShare.Read, a 4096-byte buffer and asynchronous I/O
        /// enabled, then reads it to the end without blocking a thread.
        /// </summary>
        private static async Task<string> ReadAllTextAsync(string filePath)
        {
            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, true))
            {
                using (var reader = new StreamReader(stream))
                {
                    return await reader.ReadToEndAsync().ConfigureAwait(false);
                }
            }
        }
    }
}
