// Stand-in for IIS's Microsoft.Web.Administration, minimal: the members AppPoolStart/StopModule
// call. Pools and their states live in the text file named by IIS_POOLS_FILE (default
// iis-pools.txt in the working directory), one "name=State" line each.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.Web.Administration
{
    public enum ObjectState { Starting, Started, Stopping, Stopped, Unknown }

    public class ServerManager : IDisposable
    {
        internal static string FileName => Environment.GetEnvironmentVariable("IIS_POOLS_FILE") ?? "iis-pools.txt";

        public ApplicationPoolCollection ApplicationPools { get; } = new ApplicationPoolCollection();

        public void Dispose()
        {
        }
    }

    public class ApplicationPoolCollection
    {
        public ApplicationPool this[string name] =>
            ApplicationPool.Read().ContainsKey(name) ? new ApplicationPool(name) : null;
    }

    public class ApplicationPool
    {
        public ApplicationPool(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public ObjectState State => Read().TryGetValue(Name, out var state) ? state : ObjectState.Unknown;

        public ObjectState Start() => Write(ObjectState.Started);

        public ObjectState Stop() => Write(ObjectState.Stopped);

        internal static Dictionary<string, ObjectState> Read() =>
            File.Exists(ServerManager.FileName)
                ? File.ReadAllLines(ServerManager.FileName).Where(l => l.Contains("="))
                    .ToDictionary(l => l.Split('=')[0].Trim(), l => (ObjectState)Enum.Parse(typeof(ObjectState), l.Split('=')[1].Trim()))
                : new Dictionary<string, ObjectState>();

        private ObjectState Write(ObjectState state)
        {
            var pools = Read();
            pools[Name] = state;
            File.WriteAllLines(ServerManager.FileName, pools.Select(p => $"{p.Key}={p.Value}"));
            return state;
        }
    }
}
