// Stand-in for IIS's Microsoft.Web.Administration: the application pools and their states live in a
// JSON file ({"PoolName": "Started", ...}) named by the IIS_POOLS_FILE environment variable, else
// iis-pools.json beside this assembly. Start()/Stop() write the new state to that file at once.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Microsoft.Web.Administration
{
    public enum ObjectState
    {
        Starting,
        Started,
        Stopping,
        Stopped
    }

    public sealed class ServerManager : IDisposable
    {
        internal static string PoolsFile => Environment.GetEnvironmentVariable("IIS_POOLS_FILE")
            ?? Path.Combine(Path.GetDirectoryName(typeof(ServerManager).Assembly.Location), "iis-pools.json");

        public ApplicationPoolCollection ApplicationPools { get; } = new ApplicationPoolCollection(Load());

        /// <summary>Pool names are matched without regard to case, as IIS does.</summary>
        internal static Dictionary<string, ObjectState> Load() => new Dictionary<string, ObjectState>(File.Exists(PoolsFile)
            ? JsonConvert.DeserializeObject<Dictionary<string, ObjectState>>(File.ReadAllText(PoolsFile))
            : new Dictionary<string, ObjectState>(), StringComparer.OrdinalIgnoreCase);

        internal static void Save(string name, ObjectState state)
        {
            var pools = Load();
            pools[name] = state;
            File.WriteAllText(PoolsFile, JsonConvert.SerializeObject(pools, Formatting.Indented, new StringEnumConverter()));
        }

        public void Dispose() { }
    }

    public sealed class ApplicationPoolCollection
    {
        readonly Dictionary<string, ObjectState> pools;

        internal ApplicationPoolCollection(Dictionary<string, ObjectState> pools) => this.pools = pools;

        /// <summary>The pool of that name, or null when there is none.</summary>
        public ApplicationPool this[string name] => pools.TryGetValue(name, out var state) ? new ApplicationPool(name, state) : null;
    }

    public sealed class ApplicationPool
    {
        readonly string name;

        internal ApplicationPool(string name, ObjectState state)
        {
            this.name = name;
            State = state;
        }

        /// <summary>The state read when the ServerManager was opened, or set by Start/Stop.</summary>
        public ObjectState State { get; private set; }

        public void Start() => ServerManager.Save(name, State = ObjectState.Started);

        public void Stop() => ServerManager.Save(name, State = ObjectState.Stopped);
    }
}
