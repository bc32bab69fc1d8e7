/*
 * Maps instance names to connection strings from the DomainConfiguration entries of the connector
 * settings and lists the configured names. DefaultName is the key the factories use when no
 * instance is named.
 */
using Dravodor.VarastoStore.Model.Infrastructure;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Dravodor.VarastoStore.Model
{
    public class DbInstanceProviderService : IDbInstanceProviderService
    {
        public const string DefaultName = "1";

        private readonly IVarastoConfigManager varastoConfigManager;

        public DbInstanceProviderService(IVarastoConfigManager varastoConfigManager)
        {
            this.varastoConfigManager = varastoConfigManager;
        }

        /// <summary>
        /// Returns null for a name not in the configuration. Otherwise it joins server, database,
        /// user and password into key=value pairs ending with TrustServerCertificate=true. For
        /// example, server S and database D give "Data source=S; Initial Catalog=D;User ID=…".
        /// </summary>
        public string GetConnectionString(string name)
        {
            if (!varastoConfigManager.ConnectorSettings.DomainConfiguration.ContainsKey(name))
            {
                return null;
            }

            var dbConfig = varastoConfigManager.ConnectorSettings.DomainConfiguration[name];

            StringBuilder strConnection = new StringBuilder();
            strConnection.Append("Data source=");
            strConnection.Append(dbConfig.Server);
            strConnection.Append("; Initial Catalog=");
            strConnection.Append(dbConfig.DatabaseName);
            strConnection.Append(";User ID=");
            strConnection.Append(dbConfig.UserName);
            strConnection.Append(";Password=");
            strConnection.Append(dbConfig.Password);
            strConnection.Append(";TrustServerCertificate=true");

            return strConnection.ToString();
        }

        public IList<string> GetInstances()
        {
            return varastoConfigManager.ConnectorSettings.DomainConfiguration.Keys.ToList();
        }
    }
}
