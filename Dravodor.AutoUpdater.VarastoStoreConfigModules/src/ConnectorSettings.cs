/*
 * Holds the shape that the decrypted iConnectorConfig.enc JSON is deserialized into: Kolex
 * credentials plus a map of per-domain SQL Server settings, of which GetConfigModule reads only
 * the first entry's server, database, user and password.
 */
namespace Dravodor.AutoUpdater.VarastoStoreConfigModules
{
    using System;
    using System.Collections.Generic;

    internal class ConnectorSettings
    {
        public string KolexServer { get; set; }
        public string KolexWsUser { get; set; }
        public string KolexWsUrl { get; set; } = "http://www.awd.kolporter.com.pl/KOLEX2.php#";
        public string KolexWsPassword { get; set; }
        public string KolexDbUser { get; set; }
        public string KolexDbPassword { get; set; }
        /// <summary>
        /// Starts as an empty dictionary, but an explicit JSON null still replaces it with null,
        /// which is why the reader checks for both null and empty.
        /// </summary>
        public Dictionary<string, DomainConfig> DomainConfiguration { get; set; } = new Dictionary<string, DomainConfig>();
    }

    internal class DomainConfig
    {
        public Guid Id { get; set; }
        public string InstanceName { get; set; }
        public string Server { get; set; }
        public string DatabaseName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
