// Stand-in for the central server, its auth (OAuth) server and the AMES loyalty API (offers/sync):
// a plain HTTP server on 127.0.0.1 that answers the endpoints the store code calls from a data folder
// a tester fills, issues bearer tokens at connect/token and checks them, and records every request it
// receives (one JSON file per request plus the uploaded files) in a records folder.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Central
{
    /// <summary>Contents of central.settings.json; relative folders are taken from the settings file's folder.</summary>
    public class Settings
    {
        public string Host { get; set; } = "127.0.0.1";
        public int[] Ports { get; set; } = { 8097 };
        public int AmesPort { get; set; } = 8099;
        public string DataFolder { get; set; } = "data";
        public string RecordsFolder { get; set; } = "records";
    }

    public sealed class Reply
    {
        public int Status;
        public byte[] Body = new byte[0];
        public string ContentType = "application/json";

        public static Reply Of(int status, string text = null, string contentType = "application/json") =>
            new Reply { Status = status, Body = text == null ? new byte[0] : Encoding.UTF8.GetBytes(text), ContentType = contentType };

        public static Reply Json(object o, int status = 200) => Of(status, JsonConvert.SerializeObject(o));
    }

    /// <summary>One received request as the routes read it.</summary>
    public sealed class Request
    {
        public int Number, Port;
        public string Method, Path, Body, Authorization;
        public JToken Json;
        public Dictionary<string, string> Query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Form = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public JArray Parts = new JArray();

        /// <summary>A form field, else a query parameter.</summary>
        public string Get(string name) => Form.TryGetValue(name, out var v) || Query.TryGetValue(name, out v) ? v : null;
    }

    public sealed partial class CentralServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly List<JObject> records = new List<JObject>();
        private readonly ConcurrentDictionary<string, (string Client, DateTime Expires)> tokens = new ConcurrentDictionary<string, (string, DateTime)>();
        private readonly ConcurrentDictionary<string, int> registered = new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, int> instructionStatus = new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, int> productPolls = new ConcurrentDictionary<string, int>();
        private readonly ConcurrentDictionary<string, ConcurrentDictionary<int, bool>> packages = new ConcurrentDictionary<string, ConcurrentDictionary<int, bool>>();
        private int counter;

        public Settings Settings { get; }
        public string DataFolder => Settings.DataFolder;
        public string RecordsFolder => Settings.RecordsFolder;
        public IEnumerable<string> Prefixes => listener.Prefixes;

        /// <summary>The requests received so far, in order (the same objects as the record files).</summary>
        public JObject[] Records { get { lock (records) return records.ToArray(); } }

        private CentralServer(Settings settings)
        {
            Settings = settings;
            Directory.CreateDirectory(settings.RecordsFolder);
            counter = Directory.GetFiles(settings.RecordsFolder, "*.json").Length;
            foreach (var port in settings.Ports.Concat(settings.AmesPort > 0 ? new[] { settings.AmesPort } : new int[0]))
            {
                listener.Prefixes.Add($"http://{settings.Host}:{port}/");
                // The plugins' "dev" base URL names localhost; the listener matches the Host header.
                if (settings.Host == "127.0.0.1") listener.Prefixes.Add($"http://localhost:{port}/");
            }
            listener.Start();
            Task.Run(Loop);
        }

        public static void Main(string[] args)
        {
            var server = Start(args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Central", "central.settings.json"));
            Console.WriteLine($"Central stand-in on {string.Join(" ", server.Prefixes)} data={server.DataFolder} records={server.RecordsFolder}");
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            server.Dispose();
        }

        /// <summary>Starts the server from a settings file (folders relative to that file).</summary>
        public static CentralServer Start(string settingsFile)
        {
            var settings = JsonConvert.DeserializeObject<Settings>(File.ReadAllText(settingsFile));
            var folder = Path.GetDirectoryName(Path.GetFullPath(settingsFile));
            settings.DataFolder = Path.Combine(folder, settings.DataFolder);
            settings.RecordsFolder = Path.Combine(folder, settings.RecordsFolder);
            return Start(settings);
        }

        /// <summary>Starts the server in-process (tests); AmesPort 0 leaves the AMES API out.</summary>
        public static CentralServer Start(Settings settings) => new CentralServer(settings);

        /// <summary>A port free on 127.0.0.1 at the time of the call.</summary>
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose()
        {
            try { listener.Close(); } catch (ObjectDisposedException) { }
        }

        private async Task Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync().ConfigureAwait(false); }
                catch (Exception) { return; }
                _ = Task.Run(() => Handle(ctx));
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var r = new Request
            {
                Number = Interlocked.Increment(ref counter),
                Port = req.LocalEndPoint.Port,
                Method = req.HttpMethod.ToUpperInvariant(),
                Path = Uri.UnescapeDataString(req.Url.AbsolutePath).Trim('/'),
                Authorization = req.Headers["Authorization"],
            };
            var record = new JObject { ["N"] = r.Number, ["Time"] = DateTime.Now, ["Port"] = r.Port, ["Method"] = r.Method, ["Path"] = "/" + r.Path };
            Reply reply;
            try
            {
                foreach (string k in req.QueryString) if (k != null) r.Query[k] = req.QueryString[k];
                foreach (string k in req.Headers) r.Headers[k] = req.Headers[k];
                byte[] body;
                using (var ms = new MemoryStream()) { req.InputStream.CopyTo(ms); body = ms.ToArray(); }
                ReadBody(r, body, req.ContentType ?? "");
                reply = Route(r);
            }
            catch (Exception ex)
            {
                reply = Reply.Json(new { error = ex.Message }, 500);
            }
            record["Query"] = JObject.FromObject(r.Query);
            record["Headers"] = JObject.FromObject(r.Headers);
            if (r.Form.Count > 0) record["Form"] = JObject.FromObject(r.Form);
            if (r.Parts.Count > 0) record["Parts"] = r.Parts;
            record["Body"] = r.Body;
            record["Status"] = reply.Status;
            if (!reply.ContentType.Contains("zip")) record["Response"] = Encoding.UTF8.GetString(reply.Body);
            File.WriteAllText(Path.Combine(RecordsFolder, $"{r.Number:D5}_{r.Method}_{Safe(r.Path)}.json"), record.ToString());
            lock (records) records.Add(record);
            try
            {
                var resp = ctx.Response;
                resp.StatusCode = reply.Status;
                resp.ContentType = reply.ContentType;
                resp.ContentLength64 = reply.Body.Length;
                if (reply.Body.Length > 0) resp.OutputStream.Write(reply.Body, 0, reply.Body.Length);
                resp.Close();
            }
            catch (Exception) { }
        }

        private static string Safe(string name) =>
            Regex.Replace(name.Replace('/', '_'), "[^A-Za-z0-9._-]", "_");

        /// <summary>Fills Body, Json, Form and Parts; uploaded files are saved in the records folder.</summary>
        private void ReadBody(Request r, byte[] body, string contentType)
        {
            var latin = Encoding.GetEncoding(28591);
            if (contentType.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase))
            {
                var boundary = Regex.Match(contentType, "boundary=\"?([^\";]+)\"?").Groups[1].Value;
                foreach (var part in latin.GetString(body).Split(new[] { "--" + boundary }, StringSplitOptions.None).Skip(1))
                {
                    if (part.StartsWith("--")) break;
                    var headEnd = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                    if (headEnd < 0) continue;
                    var head = part.Substring(0, headEnd);
                    var content = latin.GetBytes(part.Substring(headEnd + 4, part.Length - headEnd - 4 - (part.EndsWith("\r\n") ? 2 : 0)));
                    var name = Regex.Match(head, "(?<!file)name=\"?([^\";\r\n]*)").Groups[1].Value;
                    var file = Regex.Match(head, "filename=\"?([^\";\r\n]*)");
                    var partType = Regex.Match(head, "Content-Type: *([^\r\n]*)", RegexOptions.IgnoreCase).Groups[1].Value;
                    var info = new JObject { ["Name"] = name, ["ContentType"] = partType, ["Length"] = content.Length };
                    if (file.Success)
                    {
                        var saved = $"{r.Number:D5}_{Safe(name)}_{Safe(Path.GetFileName(file.Groups[1].Value))}";
                        File.WriteAllBytes(Path.Combine(RecordsFolder, saved), content);
                        info["FileName"] = file.Groups[1].Value;
                        info["SavedAs"] = saved;
                    }
                    else
                    {
                        r.Form[name] = Encoding.UTF8.GetString(content);
                    }
                    r.Parts.Add(info);
                }
                return;
            }
            var charset = Regex.Match(contentType, "charset=\"?([^\";]+)", RegexOptions.IgnoreCase);
            r.Body = body.Length == 0 ? null : (charset.Success ? Encoding.GetEncoding(charset.Groups[1].Value) : Encoding.UTF8).GetString(body);
            if (r.Body == null) return;
            if (contentType.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var pair in r.Body.Split('&').Where(p => p.Length > 0))
                {
                    var kv = pair.Split(new[] { '=' }, 2);
                    r.Form[Unescape(kv[0])] = kv.Length > 1 ? Unescape(kv[1]) : "";
                }
            }
            else if (r.Body.TrimStart().StartsWith("{") || r.Body.TrimStart().StartsWith("[") || r.Body.TrimStart().StartsWith("\""))
            {
                try { r.Json = JToken.Parse(r.Body); } catch (JsonException) { }
            }
        }

        private static string Unescape(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));

        private JToken ReadData(string relative)
        {
            var path = Path.Combine(DataFolder, relative);
            return File.Exists(path) ? JToken.Parse(File.ReadAllText(path)) : null;
        }

        private JObject Client(string clientId) =>
            (ReadData("clients.json") as JArray ?? new JArray()).OfType<JObject>()
                .FirstOrDefault(c => string.Equals((string)c["ClientId"], clientId, StringComparison.OrdinalIgnoreCase));

        /// <summary>The client whose unexpired token the request carries, else null.</summary>
        private string TokenClient(Request r)
        {
            var a = r.Authorization;
            if (a == null || !a.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
            return tokens.TryGetValue(a.Substring(7).Trim(), out var t) && t.Expires > DateTime.UtcNow ? t.Client : null;
        }

        private static JToken Prop(JToken t, string name) => (t as JObject)?.GetValue(name, StringComparison.OrdinalIgnoreCase);

        /// <summary>data/&lt;METHOD&gt;/&lt;path&gt;(.json|.xml|.txt), with data/&lt;METHOD&gt;/&lt;path&gt;.status forcing the status.</summary>
        private Reply DataReply(Request r, bool statusOnly)
        {
            var basePath = Path.Combine(DataFolder, r.Method, r.Path.Replace('/', Path.DirectorySeparatorChar));
            var status = File.Exists(basePath + ".status") ? int.Parse(File.ReadAllText(basePath + ".status").Trim()) : (int?)null;
            if (statusOnly && status == null) return null;
            foreach (var ext in new[] { ".json", ".xml", ".txt", "" })
            {
                if (File.Exists(basePath + ext))
                    return new Reply { Status = status ?? 200, Body = File.ReadAllBytes(basePath + ext), ContentType = ext == ".xml" ? "application/xml" : ext == ".json" ? "application/json" : "text/plain" };
            }
            return status == null ? null : Reply.Of(status.Value);
        }
    }
}
