// Stands in for: the SQL Server instance of the store database. Console entry: reads SqlServer/settings.json beside
// the exe or the file given (Port, User, Password, DataFolder, RecordsFolder; relative to the settings file's folder).
using System;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string file = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SqlServer", "settings.json"));
            string home = Path.GetDirectoryName(file);
            var settings = JObject.Parse(File.ReadAllText(file));
            string Dir(string key, string fallback) => Path.Combine(home, (string)settings[key] ?? fallback);
            using (var server = TdsServer.Start((int)settings["Port"], Dir("DataFolder", "data"), (string)settings["User"], (string)settings["Password"], Dir("RecordsFolder", "records")))
            {
                Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1,{server.Port}");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
