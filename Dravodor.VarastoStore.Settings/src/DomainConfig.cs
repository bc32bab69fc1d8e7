/*
 * Plain settable data for one instance's domain database: id, instance name, provider and server
 * type, server, database name and credentials. No value is checked or defaulted here.
 */
using System;

namespace Dravodor.VarastoStore.Settings
{
    /// <summary>
    /// Baza danych domeny jednej instancji (ConnectorSettings.DomainConfiguration)
    /// </summary>
    public sealed class DomainConfig
    {
        public Guid Id { get; set; }
        public string InstanceName { get; set; }
        public DomainProvider Provider { get; set; }
        public DomainServerType ServerType { get; set; }
        public string Server { get; set; }
        public string DatabaseName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
