// Stand-in for the NBP web API (api.nbp.pl, exchange rate tables A, B and C), read by 019 Dravodor.KursyWalutNBP.
// Serves /api/exchangerates/tables/{A|B|C}/{date}/ and /api/exchangerates/tables/{A|B|C}/{from}/{to}/
// from {dataFolder}/{table}.json (a JSON array of tables in the NBP shape), and records each request in
// {dataFolder}/requests.log.
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Nbp
{
    public static class NbpServer
    {
        static readonly Regex Route = new Regex(@"^/api/exchangerates/tables/([ABC])/(\d{4}-\d{2}-\d{2})/(?:(\d{4}-\d{2}-\d{2})/)?$", RegexOptions.IgnoreCase);

        public static void Main()
        {
            var port = int.Parse(ConfigurationManager.AppSettings["Port"]);
            var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["DataFolder"]);
            Start(port, folder);
            Console.WriteLine("NBP stand-in on http://127.0.0.1:{0}/, data in {1}", port, folder);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Starts listening on 127.0.0.1:port in the background; Stop() on the result ends it.</summary>
        public static HttpListener Start(int port, string dataFolder)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); } catch (Exception) { return; }
                    try { Answer(ctx, dataFolder); } catch (Exception ex) { Reply(ctx, 500, ex.Message, dataFolder); }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        static void Answer(HttpListenerContext ctx, string dataFolder)
        {
            // The query string and the Accept header are ignored, so a found table always comes
            // back as JSON; the real NBP API gives XML for format=xml or for an XML Accept header.
            var path = ctx.Request.Url.AbsolutePath;
            // Only the single-date and date-range forms of the tables route match here; the real
            // NBP API also serves the current table, today's table and the last N tables under
            // this path, which this stub answers with 404.
            var m = Route.Match(path.EndsWith("/") ? path : path + "/");
            if (!m.Success)
            {
                Reply(ctx, 404, "404 NotFound", dataFolder);
                return;
            }
            DateTime from, to;
            if (!DateTime.TryParseExact(m.Groups[2].Value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out from)
                || !DateTime.TryParseExact(m.Groups[3].Success ? m.Groups[3].Value : m.Groups[2].Value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out to)
                || to < from)
            {
                Reply(ctx, 400, "400 BadRequest - Błędny zakres dat", dataFolder);
                return;
            }
            // The range is limited to 93 days, both ends counted.
            if ((to - from).Days + 1 > 93)
            {
                Reply(ctx, 400, "Przekroczony limit 93 dni.", dataFolder);
                return;
            }
            var file = Path.Combine(dataFolder, m.Groups[1].Value.ToUpperInvariant() + ".json");
            var tables = File.Exists(file) ? JArray.Parse(File.ReadAllText(file)) : new JArray();
            var found = new JArray(tables.Where(t =>
            {
                var day = DateTime.ParseExact((string)t["effectiveDate"], "yyyy-MM-dd", CultureInfo.InvariantCulture);
                return day >= from && day <= to;
            }).OrderBy(t => (string)t["effectiveDate"]));
            if (found.Count == 0)
                Reply(ctx, 404, "404 NotFound - Not Found - Brak danych", dataFolder);
            else
                Reply(ctx, 200, found.ToString(Formatting.None), dataFolder, "application/json; charset=utf-8");
        }

        static void Reply(HttpListenerContext ctx, int status, string body, string dataFolder, string type = "text/plain; charset=utf-8")
        {
            lock (Route)
                File.AppendAllText(Path.Combine(dataFolder, "requests.log"),
                    string.Format("{0:s} GET {1} -> {2}{3}", DateTime.Now, ctx.Request.Url.PathAndQuery, status, Environment.NewLine));
            var bytes = Encoding.UTF8.GetBytes(body);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
    }
}
