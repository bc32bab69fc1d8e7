/*
 * Runs a stored procedure chosen by the data type code, joins its text output into one XML string
 * and writes it to a timestamped file under an Exporter folder. It returns the file path together
 * with a date read from the XML. RunTask drives the flow: GetXmlInternal opens the connection and
 * reads the rows, ExecuteReaderAsync builds the command and lets the subclass's SetupParameters
 * add its arguments, and SaveFile writes the text. The database step runs inside a retry pipeline
 * that handles exceptions, and the file write runs inside one that also retries on a false return.
 * Failures reaching RunTask end in a logged error and a null result, not an exception to the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

using Dravodor.VarastoStore.PluginInterface;
using Dravodor.VarastoStore.ExporterPlugins.Tasks;

using WinSCP;

using Polly;
using Polly.Retry;


namespace Dravodor.VarastoStore.ExporterPlugins
{
    public abstract class GetXmlTaskBase : IGetXml
    {
        protected readonly IVarastoPluginV5 plugin;
        protected readonly IVarastoHost host;
        protected readonly DatabaseSettings databaseSettings;
        /// <summary>
        /// Nullable here because CenyGetXmlTask may pass null; the other tasks shown take a
        /// non-null DateTime and read .Value.
        /// </summary>
        protected readonly DateTime? dataDanych;
        /// <summary>
        /// Captures the first DATA="..." attribute value made only of digits, dashes, colons, dots
        /// and T; GetDateFromResult parses that value as the result date.
        /// </summary>
        private readonly Regex regex = new Regex(@"DATA\=\""(?<data>[\d\-\:\.T]*)\""");
        private readonly ResiliencePipeline dbRetryPipeline;
        private readonly ResiliencePipeline<bool> ioRetryPipeline;
        private readonly CultureInfo cultureInfo = new CultureInfo("pl-PL");
        
        public abstract string TypDanych { get; }
        protected abstract void SetupParameters(SqlCommand command);

        protected GetXmlTaskBase(IVarastoPluginV5 plugin, IVarastoHost host, DatabaseSettings databaseSettings, DateTime? dataDanych)
        {
            this.plugin = plugin;
            this.host = host;
            this.databaseSettings = databaseSettings;
            this.dataDanych = dataDanych;
            // Retries a file write when SaveFile returns false or throws, up to 5 retries 10
            // seconds apart, so at most 6 attempts with about 50 seconds of waiting. After the
            // last failed attempt Execute returns false and RunTask returns null.
            this.ioRetryPipeline = new ResiliencePipelineBuilder<bool>().AddRetry(new RetryStrategyOptions<bool>
            {
                ShouldHandle = args => new ValueTask<bool>(args.Outcome.Exception != null || !args.Outcome.Result),
                Delay = TimeSpan.FromSeconds(10),
                MaxRetryAttempts = 5,
                OnRetry = args =>
                {
                    // SaveFile has already logged the cause, so this adds one short line for each
                    // retry that follows a false result.
                    if (!args.Outcome.Result)
                    {
                        host.LogError(plugin, "Błąd IO", null);
                    }
                    return default;
                }
            })
            .Build();
            // Retries database reads on any exception, up to 3 retries 30 seconds apart (4
            // attempts in all). A null result counts as success and is not retried. When the
            // retries run out, the last exception reaches RunTask's catch.
            this.dbRetryPipeline = new ResiliencePipelineBuilder().AddRetry(new RetryStrategyOptions
            {
                ShouldHandle = args => new ValueTask<bool>(args.Outcome.Exception != null),
                Delay = TimeSpan.FromSeconds(30),
                MaxRetryAttempts = 3,
            })
            .Build();
        }
        /// <summary>
        /// Only SPRZ depends on the central flag; each other code maps to a single procedure.
        /// </summary>
        private string GetStoredProcedureName(bool czyCentrala)
        {
            switch (TypDanych)
            {
                case "CE":
                    return "IE_MHD_CENY";
                case "DS":
                    return "IE_MHD_DOK_SPRZEDAZY";
                case "PAYBACK":
                    return "IE_MHD_PAYBACK";
                case "SPRZ":
                    return czyCentrala ? "IE_MHD_WYDANIA_Z_MAGAZYNU" : "IE_MHD_SPRZEDAZ";
                case "SM":
                    return "IE_MHD_STANY_MAGAZYNOWE";
                case "ZAK":
                    return "IE_MHD_ZAKUPY";
                default:
                    return "";
            }
        }
        /// <summary>
        /// The path is relative, so it resolves against the process's current directory. A creation
        /// error is only logged and the path is still returned, which leaves the write in SaveFile
        /// to fail and be retried.
        /// </summary>
        private string GetFolder()
        {
            string folder = Path.Combine("Exporter", TypDanych);
            try
            {
                Directory.CreateDirectory(folder);
            }
            catch (Exception ex)
            {
                host.LogError(plugin, "Błąd tworzenia folderu", ex);
            }
            return folder;
        }
        /// <summary>
        /// Produces MHD_&lt;TypDanych&gt;_&lt;idPs&gt;_&lt;data day, or today when dataDanych is
        /// null&gt;_&lt;current time to the second&gt;.xml. Two runs for the same type and idPs in
        /// the same second get the same name, and the later write replaces the earlier file.
        /// </summary>
        private string GetFileName(string idPs)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("MHD_");
            sb.Append(TypDanych);
            sb.Append("_");
            sb.Append(idPs);
            sb.Append("_");
            sb.Append(this.dataDanych?.ToString("yyyyMMdd") ?? DateTime.Now.ToString("yyyyMMdd"));
            sb.Append("_");
            sb.Append(DateTime.Now.ToString("yyyyMMddHHmmss"));
            sb.Append(".xml");
            return sb.ToString();
        }
        private static string GetFullPath(string path, string fileName)
        {
            return Path.GetFullPath(Path.Combine(path, fileName));
        }

        /// <summary>
        /// Returns null when the query yields no text or when anything fails. Otherwise the
        /// TaskResult carries the full path of the written file and the date parsed from the XML,
        /// which is null if no date was found.
        /// </summary>
        public async Task<TaskResult> RunTask(string connectionString, DatabaseSettings databaseSettings, ExporterParameters parameters, CancellationToken cancellationToken)
        {
            string xmlResult = null;
            DateTime? date = null;

            try
            {
                // Each attempt opens a new connection, so a retry runs the whole procedure again.
                xmlResult = await dbRetryPipeline.ExecuteAsync(async (token) => await GetXmlInternal(connectionString, parameters, cancellationToken), cancellationToken).ConfigureAwait(false);
                // Uses the IdPs from the settings passed to this call, not from the
                // databaseSettings field.
                string fileName = GetFileName(databaseSettings.IdPs);
                string path = GetFolder();
                string fullPath = GetFullPath(path, fileName);
                if (xmlResult != null)
                {
                    date = GetDateFromResult(xmlResult);
                    // The date is parsed before the write but is returned only when the write
                    // succeeds.
                    return ioRetryPipeline.Execute(() => SaveFile(fullPath, xmlResult)) ? new TaskResult(fullPath, date) : null;
                }
                else
                {
                    return null;
                }
            }
            catch (Exception ex)
            {
                host.LogError(plugin, "Zadanie pobierania danych nie powiodło się! Zobacz logi powyżej", ex);
                return null;
            }
        }

        /// <summary>
        /// With no match the group value is empty, TryParse fails and null is returned. Parsing
        /// uses Polish culture and treats a value with no zone as local time.
        /// </summary>
        private DateTime? GetDateFromResult(string xmlResult)
        {
            DateTime res;
            if (DateTime.TryParse(regex.Match(xmlResult).Groups["data"].Value, cultureInfo, DateTimeStyles.AssumeLocal, out res))
            {
                return res;
            } 
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Concatenates column 0 of every row in read order, with NULL cells adding nothing, so
        /// text spread over several rows comes back as one string. Returns null when the joined
        /// text is empty. Errors are logged and rethrown so that dbRetryPipeline can retry them.
        /// </summary>
        private async Task<string> GetXmlInternal(string connectionString, ExporterParameters parameters, CancellationToken cancellationToken)
        {            
            Stopwatch stopwatch = Stopwatch.StartNew();
            string readString = null;
            try
            {
                StringBuilder sb = new StringBuilder();
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
                    // Restarted after the open, so the logged time covers only running the query
                    // and reading its rows.
                    stopwatch.Restart();
                    using (SqlDataReader reader = await ExecuteReaderAsync(conn, parameters, cancellationToken).ConfigureAwait(false))
                    {
                        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                        {
                            readString = await reader.IsDBNullAsync(0).ConfigureAwait(false) ? string.Empty : reader.GetString(0);
                            
                            sb.Append(readString);
                        }
                    }
                    conn.Close();
                    stopwatch.Stop();
                    host.LogInfo(plugin, string.Format("GetXml: query time: {0}ms", stopwatch.ElapsedMilliseconds));
                    return sb.Length > 0 ? sb.ToString() : null;
                }
            }
            catch (Exception ex)
            {
                host.LogError(plugin, "GetXml error: " + ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// Returns false instead of throwing on any error, and ioRetryPipeline checks that value to
        /// decide on a retry. File.WriteAllText replaces an existing file of the same name.
        /// </summary>
        private bool SaveFile(string fileName, string content)
        {
            try
            {
                File.WriteAllText(fileName, content);
                host.LogInfo(plugin, $"Zapisano plik {fileName} o wielkosci: {content.Length} bajtow");
                return true;
            } 
            catch (IOException ex)
            {
                host.LogError(plugin, $"Błąd IO: {ex.Message}", ex);
                return false;
            }
            catch (Exception ex)
            {
                host.LogError(plugin, "Blad zapisu pliku " + ex.Message, ex);
                return false;
            }
        }

        private async Task<SqlDataReader> ExecuteReaderAsync(SqlConnection connection, ExporterParameters parameters, CancellationToken cancellationToken)
        {
            var storedProcedureName = GetStoredProcedureName(parameters.IsCentral);
            var command = new SqlCommand(storedProcedureName, connection);
            command.CommandTimeout = 120;
            command.CommandType = CommandType.StoredProcedure;
            SetupParameters(command);
            try
            {
                return await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (SqlException ex) when (ex.Number == 8144)
            {
                host.LogWarning(plugin, $"GetXml: procedura {storedProcedureName} nie obsługuje parametru @CZY_ICONN. Ponowienie wywołania bez tego parametru.");
            }

            var param = command.Parameters["@CZY_ICONN"];
            if (param != null)
                command.Parameters.Remove(param);
            return await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
