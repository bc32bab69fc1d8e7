// Stands in for: the store database's stored procedures. Each call is answered from a JSON file of the
// data folder (see README: columns/rows, xml, output, parameters, returnStatus, error, record), keeping only
// the rules the callers rely on: TS/LICZBA_REKORDOW/@R_TS paging, error 8144 for arguments a procedure
// does not take, and recording what import procedures receive.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SqlServerStandIn
{
    public sealed class Procedures
    {
        private sealed class Param { public string Name; public bool Output; public TdsType Type; public object Value; }

        private readonly string dataFolder, recordsFolder;
        private int recordCount;

        public Procedures(string dataFolder, string recordsFolder)
        {
            this.dataFolder = dataFolder;
            this.recordsFolder = recordsFolder;
        }

        public byte[] Rpc(byte[] msg)
        {
            var w = new TdsWriter();
            string proc = "";
            try
            {
                var r = new TdsReader(msg);
                r.Pos = r.I32(); // skip ALL_HEADERS
                int nameLen = r.U16();
                proc = nameLen == 0xFFFF ? "sp_" + r.U16() : r.Chars(nameLen);
                r.U16(); // option flags
                var ps = new List<Param>();
                // The parameter loop stops at a batch separator, so when a client sends several
                // RPC calls in one message only the first is answered, where SQL Server runs each
                // of them.
                while (!r.AtEnd && r.Peek != 0xFF && r.Peek != 0x80)
                {
                    var p = new Param { Name = r.BVarChar(), Output = (r.U8() & 1) != 0 };
                    p.Type = r.Type();
                    p.Value = r.Value(p.Type);
                    ps.Add(p);
                }
                Answer(proc, ps, w);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"{proc}: {ex}");
                // Any failure while reading or answering becomes one error 50000 carrying the
                // exception message, where SQL Server would report the specific error.
                w = new TdsWriter().Error(50000, ex.Message, 16, 1, proc).Done(0xFE, 0x02);
            }
            return w.ToArray();
        }

        private static string Key(string name) => name.TrimStart('@').ToUpperInvariant();

        private void Answer(string proc, List<Param> ps, TdsWriter w)
        {
            string name = proc.Replace("[", "").Replace("]", "");
            if (name.StartsWith("dbo.", StringComparison.OrdinalIgnoreCase)) name = name.Substring(4);
            Console.WriteLine($"{name}({string.Join(", ", ps.Select(p => $"{p.Name}={Cut(Show(p.Value))}{(p.Output ? " OUTPUT" : "")}"))})");
            // No procedure body runs: the answer is whichever data file matches the name and
            // leading input values, so the same inputs always give the same result.
            JObject data = Find(name, ps.Where(p => !p.Output).Select(p => p.Value));
            if (data == null)
            {
                w.Error(2812, $"Could not find stored procedure '{proc}'.", 16, 62, proc).Done(0xFE, 0x02);
                return;
            }
            var accepted = data["parameters"]?.Select(t => Key((string)t)).ToList();
            // A parameter whose name is not listed gets error 8144 even when the argument count is
            // right; SQL Server reports an unknown parameter name with a different error.
            if (accepted != null && ps.Any(p => !accepted.Contains(Key(p.Name))))
            {
                w.Error(8144, $"Procedure or function {name} has too many arguments specified.", 16, 2, name).Done(0xFE, 0x02);
                return;
            }
            if (data["error"] is JObject e)
            {
                w.Error((int)e["number"], (string)e["message"], (int?)e["class"] ?? 16, 1, name).Done(0xFE, 0x02);
                return;
            }
            if ((bool?)data["record"] == true) Record(name, ps);

            object rts = null;
            bool paged = false;
            if (data["xml"] != null)
            {
                // As a FOR XML result: one nvarchar(max) column, the document cut into 2033-character rows.
                string xml = Text(data["xml"]);
                var col = new[] { ("XML_F52E2B61-18A1-11d1-B105-00805F49916B", TdsType.Parse("nvarchar(max)")) };
                var rows = Enumerable.Range(0, (xml.Length + 2032) / 2033).Select(i => new object[] { xml.Substring(i * 2033, Math.Min(2033, xml.Length - i * 2033)) });
                ResultSet(w, col, rows.ToList());
            }
            else if (data["columns"] is JObject columns)
            {
                var cols = columns.Properties().Select(c => (c.Name, TdsType.Parse((string)c.Value))).ToArray();
                var rows = ((JArray)data["rows"] ?? new JArray()).Select(row => row.Select(v => ((JValue)v).Value).ToArray()).ToList();
                // Paging: the rows after @TS in TS order, at most @LICZBA_REKORDOW; @R_TS is the last row's TS.
                int tsCol = Array.FindIndex(cols, c => c.Item1.Equals("TS", StringComparison.OrdinalIgnoreCase));
                var ts = ps.FirstOrDefault(p => Key(p.Name) == "TS" && !p.Output);
                var count = ps.FirstOrDefault(p => Key(p.Name) == "LICZBA_REKORDOW" && !p.Output);
                if (tsCol >= 0 && ts != null && count != null)
                {
                    long from = Convert.ToInt64(ts.Value ?? 0L);
                    rows = rows.Where(row => Convert.ToInt64(row[tsCol]) > from).OrderBy(row => Convert.ToInt64(row[tsCol]))
                        .Take(Convert.ToInt32(count.Value ?? int.MaxValue)).ToList();
                    rts = rows.Count > 0 ? rows[rows.Count - 1][tsCol] : ts.Value;
                    paged = true;
                }
                ResultSet(w, cols, rows);
            }

            var output = data["output"] as JObject ?? new JObject();
            w.U8(0x79).I32((int?)data["returnStatus"] ?? 0);
            for (int i = 0; i < ps.Count; i++)
            {
                var p = ps[i];
                if (!p.Output) continue;
                var v = paged && Key(p.Name) == "R_TS" ? rts
                    : output.Properties().FirstOrDefault(o => Key(o.Name) == Key(p.Name))?.Value is JValue jv ? (jv.Type == JTokenType.String ? Text(jv) : jv.Value) : null;
                if (v != null && p.Type.Id == 0x24) v = Guid.Parse(v.ToString());
                w.U8(0xAC).U16(i).BVarChar(p.Name).U8(1).I32(0).U16(1).Type(p.Type).Value(p.Type, v);
            }
            w.Done(0xFE, 0);
        }

        private static void ResultSet(TdsWriter w, IList<(string, TdsType)> cols, List<object[]> rows)
        {
            // Every column is announced as nullable, whatever the data holds.
            w.U8(0x81).U16(cols.Count);
            foreach (var c in cols) w.I32(0).U16(1).Type(c.Item2).BVarChar(c.Item1);
            foreach (var row in rows)
            {
                w.U8(0xD1);
                for (int i = 0; i < cols.Count; i++) w.Value(cols[i].Item2, row[i]);
            }
            w.Done(0xFF, 0x11, rows.Count);
        }

        /// <summary>The first of NAME.v1.v2...json, ..., NAME.v1.json, NAME.json (v = input values up to the first NULL).</summary>
        private JObject Find(string name, IEnumerable<object> inputs)
        {
            var values = inputs.TakeWhile(v => v != null).Select(Show).ToList();
            for (int n = values.Count; n >= 0; n--)
            {
                string file = Path.Combine(dataFolder, string.Join(".", new[] { name }.Concat(values.Take(n))) + ".json");
                if (file.IndexOfAny(Path.GetInvalidPathChars()) < 0 && File.Exists(file))
                    using (var reader = new JsonTextReader(File.OpenText(file)) { FloatParseHandling = FloatParseHandling.Decimal, DateParseHandling = DateParseHandling.None })
                        return JObject.Load(reader);
            }
            return null;
        }

        /// <summary>A data string "file:NAME" is the text of that file of the data folder.</summary>
        private string Text(JToken t)
        {
            string s = (string)t;
            return s != null && s.StartsWith("file:") ? File.ReadAllText(Path.Combine(dataFolder, s.Substring(5))) : s;
        }

        private static string Cut(string s) => s.Length > 60 ? s.Substring(0, 60) + "..." : s;

        private static string Show(object v) =>
            v is bool b ? (b ? "1" : "0") : v is DateTime d ? d.ToString(d.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-ddTHH-mm-ss") :
            v == null ? "NULL" : Convert.ToString(v, CultureInfo.InvariantCulture);

        private void Record(string name, List<Param> ps)
        {
            string folder = Path.Combine(recordsFolder, name);
            Directory.CreateDirectory(folder);
            var record = new JObject(ps.Select(p => new JProperty(p.Name, p.Value == null ? null : JToken.FromObject(p.Value))));
            string file = Path.Combine(folder, $"{DateTime.Now:yyyyMMdd-HHmmss-fff}-{Interlocked.Increment(ref recordCount)}.json");
            File.WriteAllText(file, record.ToString());
        }
    }
}
