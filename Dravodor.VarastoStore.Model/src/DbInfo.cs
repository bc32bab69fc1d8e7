/*
 * Holds an instance name together with its server and database, set by the constructor and
 * changeable afterwards.
 */
namespace Dravodor.VarastoStore.Model
{
    internal class DbInfo
    {
        public string InstanceName { get; set; }
        public string Server { get; set; }
        public string Database { get; set; }

        public DbInfo(string instanceName, string server, string database)
        {
            InstanceName = instanceName;
            Server = server;
            Database = database;
        }
    }
}
