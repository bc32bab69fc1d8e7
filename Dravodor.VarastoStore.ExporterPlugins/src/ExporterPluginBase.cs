/*
 * Base for exporter plugins that load per-row export settings from SQL Server, generate files per
 * data type and date, send them over FTP and then delete them locally. RunExporter drives the
 * whole flow: it reads host parameters into ExporterParameters, loads the settings rows through a
 * retried stored procedure call, and for each row builds the IGetXml tasks and runs them grouped
 * by type. Each group's files go through the FTP sender from FtpLibraryFactory, and a price state
 * date is saved after a successful CE send. Subclasses supply GetStartDate and GetEndDate, which
 * fix the date range for each task type. File names gather across all rows and are deleted
 * together at the end of the run.
 */
using Dravodor.VarastoStore.ExporterPlugins.Services;
using Dravodor.VarastoStore.ExporterPlugins.Tasks;
using Dravodor.VarastoStore.PluginInterface;
using Polly;
using Polly.Retry;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Dravodor.VarastoStore.ExporterPlugins
{
    /// <summary>
    /// Subclasses must implement the two date hooks and call RunExporter; stateService is only
    /// assigned once RunExporter starts, so it must not be used before then.
    /// </summary>
    public abstract class ExporterPluginBase : VarastoPluginAbstractV5
    {
        /// <summary>
        /// Retries the settings load up to five more times, ten seconds apart, when the call throws
        /// or yields null; after the sixth failed attempt the exception reaches the caller.
        /// </summary>
        private readonly ResiliencePipeline<List<DatabaseSettings>> getDatabaseSettingsPipeline;
        /// <summary>
        /// Retries a failed File.Delete up to three more times, four attempts in all, with each
        /// delay taken from the attempt number so waits grow by about a second per retry.
        /// </summary>
        private readonly ResiliencePipeline deletePipeline;
        protected IStateService stateService;

        /// <summary>
        /// Called once per task type with the run's StartDate parameter; only the "CE" path accepts
        /// a null result, because every other type calls .Value on it.
        /// </summary>
        protected abstract DateTime? GetStartDate(string dataType, DateTime? startDate = null);
        /// <summary>
        /// Together with GetStartDate this bounds a day-by-day range built by GetDatesBetween,
        /// which includes both ends.
        /// </summary>
        protected abstract DateTime GetEndDate(string dataType, DateTime? endDate = null);

        protected virtual Dictionary<string, object> AdditionalParameters { get; } = new Dictionary<string, object>();

        protected ExporterPluginBase()
        {
            getDatabaseSettingsPipeline = new ResiliencePipelineBuilder<List<DatabaseSettings>>().AddRetry(new RetryStrategyOptions<List<DatabaseSettings>>
            {
                ShouldHandle = args => new ValueTask<bool>(args.Outcome.Exception != null || args.Outcome.Result == null),
                Delay = TimeSpan.FromSeconds(10),
                MaxRetryAttempts = 5
            }).Build();
            deletePipeline = new ResiliencePipelineBuilder().AddRetry(new RetryStrategyOptions
            {
                ShouldHandle = args => new ValueTask<bool>(args.Outcome.Exception != null),
                DelayGenerator = args => new ValueTask<TimeSpan?>(TimeSpan.FromSeconds(args.AttemptNumber)),
                MaxRetryAttempts = 3
            }).Build();
        }

        /// <summary>
        /// Returns true whatever the send results are; failed sends and missing data show up only
        /// in the log, while exceptions from the settings load, a task or a send are not caught
        /// here and end the run before cleanup.
        /// </summary>
        protected virtual async Task<bool> RunExporter(string connectionString, IList<Parameter> parameters, CancellationToken cancellationToken)
        {
            // Made per run: the host sets Host and the instance only after creating the plugin.
            stateService = new StateService(this, Host, InstanceName);
            // Keys match the names declared in GetParameters; an absent bool reads as false, the
            // port as 0 and the FTP library as "winscp".
            var exporterParameters = new ExporterParameters
            {
                IsCentral = GetParameterValue(parameters, nameof(ExporterParameters.IsCentral), false),
                Tasks = GetTaskParameter(parameters),
                CenyCalosciowe = GetParameterValue(parameters, nameof(ExporterParameters.CenyCalosciowe), false),
                StartDate = GetNullableDateParameter(parameters, nameof(ExporterParameters.StartDate)),
                EndDate = GetNullableDateParameter(parameters, nameof(ExporterParameters.EndDate)),
                FtpLogInfo = GetParameterValue(parameters, nameof(ExporterParameters.FtpLogInfo), false),
                FtpLogDebug = GetParameterValue(parameters, nameof(ExporterParameters.FtpLogDebug), false),
                FtpHost = GetParameterValue<string>(parameters, nameof(ExporterParameters.FtpHost)),
                FtpPort = GetParameterValue(parameters, nameof(ExporterParameters.FtpPort), 0),
                FtpUsername = GetParameterValue<string>(parameters, nameof(ExporterParameters.FtpUsername)),
                FtpPassword = GetParameterValue<string>(parameters, nameof(ExporterParameters.FtpPassword)),
                FtpFolder = GetParameterValue<string>(parameters, nameof(ExporterParameters.FtpFolder)),
                FtpPassiveMode = GetParameterValue(parameters, nameof(ExporterParameters.FtpPassiveMode), false),
                FtpLibrary = GetParameterValue<string>(parameters, nameof(ExporterParameters.FtpLibrary), "winscp")
            };

            LogInfo("Pobieram ustawienia z bazy");
            // Goes through the retry pipeline, so a database that keeps failing delays the run by
            // at least fifty seconds of waits before the exception surfaces.
            var dbSettings = await GetDatabaseSettings(connectionString, InstanceName, cancellationToken).ConfigureAwait(false);
            LogInfo($"Pobrano ustawienia z bazy. Ilosc: {dbSettings.Count}");

            // Results from every settings row collect here so all local files are removed once,
            // after the last row.
            var tasksToCleanUp = new List<TaskResult>();

            foreach (var dbs in dbSettings)
            {
                LogInfo("Przetwarzam dla " + dbs.IdPs);

                // Builds the tasks for all requested types at once for this row; a type with no
                // matching case contributes no tasks.
                var getXmlTasks = GetXmlTasks(exporterParameters.Tasks, dbs, exporterParameters);
                LogInfo($"Do wykonania {getXmlTasks.Count} zadań");

                // A new factory per row, since it receives both this row's settings and the
                // run-wide parameters when creating the sender.
                var libraryFactory = new FtpLibraryFactory(this, Host, dbs, exporterParameters);
                var sendTask = libraryFactory.CreateFtpSendTask();

                // Types are handled in the order given by the Tasks parameter, and all files of
                // one type go out in a single Send call.
                foreach (var taskType in exporterParameters.Tasks)
                {
                    Host.LogInfo(this, $"Zadanie '{taskType}'...");
                    var taskResults = new List<TaskResult>();
                    var tasks = getXmlTasks.Where(p => p.TypDanych.Equals(taskType));
                    foreach (var getXmlTask in tasks)
                    {
                        // Tasks are awaited one after another, so dates and types are exported
                        // sequentially.
                        var taskResult = await getXmlTask.RunTask(connectionString, dbs, exporterParameters, cancellationToken).ConfigureAwait(false);
                        // A null result means the task produced nothing; it is logged and left out
                        // of both sending and cleanup.
                        if (taskResult != null)
                        {
                            taskResults.Add(taskResult);
                        }
                        else
                        {
                            LogWarning($"Zadanie '{taskType}' nie zwróciło danych! Ignorujemy");
                        }
                    }

                    bool sendResult = true;
                    // With no results, for example an unknown type or every task returning null,
                    // nothing is sent and the outcome is recorded as false.
                    if (taskResults.Any())
                    {
                        sendResult = sendTask.Send(taskResults.Select(p => p.FileName));
                        // Files join the cleanup list whether or not Send succeeded, so unsent
                        // files are deleted too.
                        tasksToCleanUp.AddRange(taskResults);
                    }
                    else
                    {
                        sendResult = false;
                    }

                    // The price state advances only after a successful CE send, using the Data
                    // value of the first result; GetXmlTasks creates one CE task per row, so this
                    // is normally the only one.
                    if (sendResult && taskType == "CE" && taskResults.Any())
                    {
                        // A failed save is logged but does not stop the row or the run.
                        if (!stateService.SaveLastDateForPrice(taskResults[0].Data.Value))
                        {
                            Host.LogError(this, "NIE UDAŁO SIĘ ZAPISAĆ STANU CEN!", null);
                        }
                    }

                    Host.LogInfo(this, $"Wyslka dla zadania '{taskType}'. Plikow: {taskResults.Count}; wynik: {sendResult}");
                }

                LogInfo($"Koniec przetwarzania dla {dbs.IdPs}.");
            }

            LogInfo($"Przetworzono {tasksToCleanUp.Count} plików");
            // Runs only after every row and type has finished.
            CleanUp(tasksToCleanUp.Select(p => p.FileName));

            return true;
        }

        /// <summary>
        /// Splits the comma list, dropping empty entries and trimming each name, so " CE, SPRZ,,DS"
        /// gives ["CE", "SPRZ", "DS"].
        /// </summary>
        private List<string> GetTaskParameter(IList<Parameter> parameters)
        {
            var tasksParameterValue = GetParameterValue<string>(parameters, nameof(ExporterParameters.Tasks));

            if (string.IsNullOrWhiteSpace(tasksParameterValue))
            {
                // Used when the parameter is missing or blank; this order is also the order in
                // which the types are sent.
                tasksParameterValue = "CE,SPRZ,PAYBACK,SM,ZAK,DS";
            }

            return tasksParameterValue.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToList();
        }

        /// <summary>
        /// A DateTime.MinValue result is taken to mean the date was not given and becomes null,
        /// letting the date hooks apply their own defaults.
        /// </summary>
        private DateTime? GetNullableDateParameter(IList<Parameter> parameters, string name)
        {
            var result = GetParameterValue<DateTime>(parameters, name);
            return result == DateTime.MinValue ? null : result;
        }

        /// <summary>
        /// Each file is deleted on its own; when all retries fail the error is logged and the loop
        /// moves on to the next file, so one locked file does not block the rest.
        /// </summary>
        private void CleanUp(IEnumerable<string> files)
        {
            foreach (var file in files)
            {
                try
                {
                    Host.LogInfo(this, "Usuwam plik " + file);
                    deletePipeline.Execute(() => File.Delete(file));
                }
                catch (Exception ex)
                {
                    Host.LogError(this, "Nie udało się usunąć pliku " + file, ex);
                }
            }
        }

        /// <summary>
        /// Creates one CE task carrying the start date, which may be null, and one task per day in
        /// the range for the other known types; an unknown name only logs a warning.
        /// </summary>
        private List<IGetXml> GetXmlTasks(List<string> taskTypes, DatabaseSettings dbs, ExporterParameters exporterParameters)
        {
            var result = new List<IGetXml>();
            foreach (var taskType in taskTypes)
            {
                switch (taskType)
                {
                    case "CE":
                        result.Add(new CenyGetXmlTask(this, Host, dbs, exporterParameters.CenyCalosciowe, GetStartDate(taskType, exporterParameters.StartDate)));
                        break;

                    case "DS":
                        // .Value throws InvalidOperationException if GetStartDate returns null for
                        // this type.
                        foreach (var date in GetDatesBetween(GetStartDate(taskType, exporterParameters.StartDate).Value, GetEndDate(taskType, exporterParameters.EndDate)))
                        {
                            result.Add(new DokSprzedazGetXmlTask(this, Host, dbs, date));
                        }
                        break;

                    case "PAYBACK":
                        foreach (var date in GetDatesBetween(GetStartDate(taskType, exporterParameters.StartDate).Value, GetEndDate(taskType, exporterParameters.EndDate)))
                        {
                            result.Add(new PaybackGetXmlTask(this, Host, dbs, date));
                        }
                        break;

                    case "SPRZ":
                        foreach (var date in GetDatesBetween(GetStartDate(taskType, exporterParameters.StartDate).Value, GetEndDate(taskType, exporterParameters.EndDate)))
                        {
                            result.Add(new SprzedazGetXmlTask(this, Host, dbs, date));
                        }
                        break;

                    case "SM":
                        foreach (var date in GetDatesBetween(GetStartDate(taskType, exporterParameters.StartDate).Value, GetEndDate(taskType, exporterParameters.EndDate)))
                        {
                            result.Add(new StanyMagazynoweGetXmlTask(this, Host, dbs, date));
                        }
                        break;

                    case "ZAK":
                        foreach (var date in GetDatesBetween(GetStartDate(taskType, exporterParameters.StartDate).Value, GetEndDate(taskType, exporterParameters.EndDate)))
                        {
                            result.Add(new ZakupyGetXmlTask(this, Host, dbs, date));
                        }
                        break;

                    default:
                        Host.LogWarning(this, "Brak zadania dla " + taskType);
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Yields start, then keeps adding a day while still before end: 1 to 3 March gives 1, 2
        /// and 3 March, and a start after the end yields only the start. The time of day is kept,
        /// so 1 March 10:00 to 2 March 00:00 yields 1 March 10:00 and 2 March 10:00.
        /// </summary>
        private static IEnumerable<DateTime> GetDatesBetween(DateTime startDate, DateTime endDate)
        {
            if (startDate == endDate)
            {
                yield return startDate;
            }
            else
            {
                var current = startDate;
                yield return current;
                while (current < endDate)
                {
                    current = current.AddDays(1);
                    yield return current;
                }
            }
        }

        /// <summary>
        /// Wraps the settings query in the retry pipeline; a retried call runs the whole query
        /// again from scratch.
        /// </summary>
        protected async Task<List<DatabaseSettings>> GetDatabaseSettings(string connectionString, string instanceName, CancellationToken cancellationToken)
        {
            return await getDatabaseSettingsPipeline.ExecuteAsync(async token =>
            {
                return await GetDatabaseSettingsInternal(connectionString, instanceName, cancellationToken).ConfigureAwait(false);
            }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads every row of the settings procedure into DatabaseSettings, keeping only rows whose
        /// ID_PS is not blank.
        /// </summary>
        private async Task<List<DatabaseSettings>> GetDatabaseSettingsInternal(string connectionString, string instanceName, CancellationToken cancellationToken)
        {
            var result = new List<DatabaseSettings>();
            var sw = Stopwatch.StartNew();

            try
            {
                using (var conn = new SqlConnection(connectionString))
                {
                    await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

                    sw.Start();
                    using (var command = new SqlCommand("dbo.O_MHD_POBIERZ_PARAMETRY_Z_IHURT", conn))
                    {
                        // Allows the procedure up to 120 seconds per attempt before the command
                        // times out and the attempt fails.
                        command.CommandTimeout = 120;
                        command.CommandType = CommandType.StoredProcedure;

                        var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);

                        // Ordinals are looked up once before reading rows; a missing column throws
                        // here, is logged below and rethrown, and the retry pipeline counts that
                        // as a failed attempt.
                        var map = new Dictionary<string, int>
                        {
                            { "ID_PS", reader.GetOrdinal("ID_PS") },
                            { "ID_PS_PAYBACK", reader.GetOrdinal("ID_PS_PAYBACK") },
                            { "NAZWA_PS", reader.GetOrdinal("NAZWA_PS") },
                            { "LOKALIZACJA", reader.GetOrdinal("LOKALIZACJA") },
                            { "LISTA_REJESTROW", reader.GetOrdinal("LISTA_REJESTROW") },
                            { "LISTA_MAGAZYNOW", reader.GetOrdinal("LISTA_MAGAZYNOW") },
                            { "FTP_HOST", reader.GetOrdinal("FTP_HOST") },
                            { "FTP_UZYTKOWNIK", reader.GetOrdinal("FTP_UZYTKOWNIK") },
                            { "FTP_HASLO", reader.GetOrdinal("FTP_HASLO") },
                            { "FTP_KATALOG", reader.GetOrdinal("FTP_KATALOG") },
                            { "FTP_CZY_TRYB_PASYWNY", reader.GetOrdinal("FTP_CZY_TRYB_PASYWNY") },
                        };

                        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                        {
                            // A DBNull text column becomes null, and a DBNull passive-mode flag
                            // becomes false.
                            var item = new DatabaseSettings
                            {
                                IdPs = reader.IsDBNull(map["ID_PS"]) ? null : reader.GetString(map["ID_PS"]),
                                IdPsPayback = reader.IsDBNull(map["ID_PS_PAYBACK"]) ? null : reader.GetString(map["ID_PS_PAYBACK"]),
                                NazwaPs = reader.IsDBNull(map["NAZWA_PS"]) ? null : reader.GetString(map["NAZWA_PS"]),
                                Lokalizacja = reader.IsDBNull(map["LOKALIZACJA"]) ? null : reader.GetString(map["LOKALIZACJA"]),
                                ListaRejestrow = reader.IsDBNull(map["LISTA_REJESTROW"]) ? null : reader.GetString(map["LISTA_REJESTROW"]),
                                ListaMagazynow = reader.IsDBNull(map["LISTA_MAGAZYNOW"]) ? null : reader.GetString(map["LISTA_MAGAZYNOW"]),
                                FtpHost = reader.IsDBNull(map["FTP_HOST"]) ? null : reader.GetString(map["FTP_HOST"]),
                                FtpUzytkownik = reader.IsDBNull(map["FTP_UZYTKOWNIK"]) ? null : reader.GetString(map["FTP_UZYTKOWNIK"]),
                                FtpHaslo = reader.IsDBNull(map["FTP_HASLO"]) ? null : reader.GetString(map["FTP_HASLO"]),
                                FtpKatalog = reader.IsDBNull(map["FTP_KATALOG"]) ? null : reader.GetString(map["FTP_KATALOG"]),
                                FtpCzyTrybPasywny = !reader.IsDBNull(map["FTP_CZY_TRYB_PASYWNY"]) && reader.GetBoolean(map["FTP_CZY_TRYB_PASYWNY"]),
                            };
                            // Rows without an ID_PS are skipped silently, so an empty result list
                            // means nothing is exported and the run still returns true.
                            if (!string.IsNullOrWhiteSpace(item.IdPs))
                            {
                                result.Add(item);
                            }
                        }
                        sw.Stop();

                        LogInfo($"Exporter get database settings: Query time {sw.ElapsedMilliseconds} ms");
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                LogError("Error while getting settings from database", ex);
                // Rethrowing keeps the original stack trace and lets the retry pipeline see the
                // failure.
                throw;
            }
        }

        /// <summary>
        /// Every parameter is hidden and read-only, so values come from the host configuration
        /// rather than being edited by users; each name must match the key RunExporter reads.
        /// </summary>
        public override IList<Parameter> GetParameters()
        {
            return new List<Parameter>
            {
                new Parameter { Name = nameof(ExporterParameters.Tasks), Description = "Zadania", DisplayName = "Zadania", ReadOnly = true, Type = ParameterTypes.Parameter, ValueType = ParameterValueType.String, Visable = false },
                new Parameter { Name = nameof(ExporterParameters.IsCentral), Description = "Czy centrala", DisplayName = nameof(ExporterParameters.IsCentral), ReadOnly = true, Type = ParameterTypes.Parameter, ValueType = ParameterValueType.Bool, Visable = false },
                new Parameter { Name = nameof(ExporterParameters.CenyCalosciowe), Description = "Ceny całościowe", DisplayName = nameof(ExporterParameters.CenyCalosciowe), ReadOnly = true, Type = ParameterTypes.Parameter, ValueType = ParameterValueType.Bool, Visable = false },
                new Parameter { Name = nameof(ExporterParameters.StartDate), Description = "Data początkowa", DisplayName = nameof(ExporterParameters.StartDate), ReadOnly = true, Type = ParameterTypes.Parameter, ValueType = ParameterValueType.DateTime, Visable = false },
                new Parameter { Name = nameof(ExporterParameters.EndDate), Description = "Data końcowa", DisplayName = nameof(ExporterParameters.EndDate), ReadOnly = true, Type = ParameterTypes.Parameter, ValueType = ParameterValueType.DateTime, Visable = false },
                new Parameter { Name = nameof(ExporterParameters.FtpLogInfo), Description = "FTP log info", DisplayName = nameof(ExporterParameters.FtpLogInfo), ReadOnly = true, Type = ParameterTypes.Parameter, ValueType = ParameterValueType.Bool, Visable = false },
                new Parameter { Name = nameof(ExporterParameters.FtpLogDebug), Description = "FTP log debug", DisplayName = nameof(ExporterParameters.FtpLogDebug), ReadOnly = true, Type = ParameterTypes.Parameter, ValueType = ParameterValueType.Bool, Visable = false },
                new Parameter { Name = nameof(ExporterParameters.FtpHost), Description = "FTP host", DisplayName = nameof(ExporterParameters.FtpHost), ReadOnly = true, Type = ParameterTypes.Parameter, ValueType = ParameterValueType.String, Visable = false },
                new Parameter { Name = nameof(ExporterParameters.FtpPort), Description = "FTP port", DisplayName = nameof(ExporterParameters.FtpPort), ReadOnly = true, Type = ParameterTypes.Parameter, ValueType = ParameterValueType.Int, Visable = false },
                new Parameter { Name = nameof(ExporterParameters.FtpUsername), Description = "FTP username", DisplayName = nameof(ExporterParameters.FtpUsername), ReadOnly = true, Type = ParameterTypes.Parameter, ValueType = ParameterValueType.String, Visable = false },
                new Parameter { Name = nameof(ExporterParameters.FtpPassword), Description = "FTP password", DisplayName = nameof(ExporterParameters.FtpPassword), ReadOnly = true, Type = ParameterTypes.Parameter, ValueType = ParameterValueType.String, Visable = false },
                new Parameter { Name = nameof(ExporterParameters.FtpFolder), Description = "FTP folder", DisplayName = nameof(ExporterParameters.FtpFolder), ReadOnly = true, Type = ParameterTypes.Parameter, ValueType = ParameterValueType.String, Visable = false },
                new Parameter { Name = nameof(ExporterParameters.FtpPassiveMode), Description = "FTP passive mode", DisplayName = nameof(ExporterParameters.FtpPassiveMode), ReadOnly = true, Type = ParameterTypes.Parameter, ValueType = ParameterValueType.Bool, Visable = false },
                new Parameter { Name = nameof(ExporterParameters.FtpLibrary), Description ="FTP library (winscp or fluentftp)", DisplayName = nameof(ExporterParameters.FtpLibrary), ReadOnly = true, Type = ParameterTypes.Parameter, ValueType = ParameterValueType.String, Visable = false },
            };
        }
    }
}
