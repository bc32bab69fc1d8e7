/*
 * Copies price rows from the store database to the central server in batches, resuming from a
 * saved timestamp. Execute picks a start timestamp, either the Timestamp parameter or the value in
 * a per-instance file, and then loops. In each pass, GetPriceData runs a stored procedure for the
 * rows after that timestamp, the rows are posted as JSON, and the procedure's returned timestamp
 * is written back to the file only after a successful post. The database read and the post both go
 * through retry pipelines built once in the constructor. The loop ends on an empty or short batch,
 * a missing new timestamp, cancellation, or a failed send or save.
 */
using Dravodor.VarastoStore.PluginInterface;

using Newtonsoft.Json;

using Polly;
using Polly.Retry;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Data.SqlClient;

namespace Dravodor.VarastoStore.SendPricePlugin
{
    public class SendPricePlugin : VarastoPluginAbstractV5
    {
        private readonly ResiliencePipeline<PricesDto> repositoryRetryPipeline;
        private readonly ResiliencePipeline<CentralResultDTO> sendToCentralRetryPipeline;

        /// <summary>
        /// Built from this plugin and Host at the start of each Execute, then used by GetTimestamp
        /// and SaveTimestamp.
        /// </summary>
        private ITimestampService timestampService;

        private IList<Parameter> _parameters;

        /// <summary>
        /// Set from the host's environment name on each Execute and placed in front of the send
        /// endpoint path.
        /// </summary>
        private string baseUrl;

        public SendPricePlugin()
        {
            // A read is retried when it throws or returns no price list, up to 3 more tries 30
            // seconds apart, unless the run is cancelled; after that the last outcome is returned or
            // the exception is thrown.
            repositoryRetryPipeline = new ResiliencePipelineBuilder<PricesDto>()
                .AddRetry(new RetryStrategyOptions<PricesDto>
                {
                    ShouldHandle = args => new ValueTask<bool>(args.Outcome.Exception != null || args.Outcome.Result?.Prices == null),
                    Delay = TimeSpan.FromSeconds(30),
                    MaxRetryAttempts = 3
                })
                .Build();

            // A send is retried when it throws or its result is null or not successful, with up to
            // 3 more tries 10 seconds apart, so at most 4 posts of the same body. If the last try
            // throws, the exception leaves Execute uncaught.
            sendToCentralRetryPipeline = new ResiliencePipelineBuilder<CentralResultDTO>()
                .AddRetry(new RetryStrategyOptions<CentralResultDTO>
                {
                    ShouldHandle = args => new ValueTask<bool>(args.Outcome.Exception != null || args.Outcome.Result?.Success != true),
                    Delay = TimeSpan.FromSeconds(10),
                    MaxRetryAttempts = 3
                })
                .Build();
        }

        /// <summary>
        /// Returns true when the data runs out or the loop stops on a missing new timestamp.
        /// Returns false on cancellation, a failed send or a failed timestamp save, and the last
        /// two also set _lastErrorMessage.
        /// </summary>
        public override async Task<bool> Execute(string connectionString, IList<Parameter> parameters, CancellationToken cancellationToken)
        {
            timestampService = new TimestampService(this, this.Host);
            baseUrl = GetBaseUrl(Host.GetEnvironmentName());

            #region Parameters

            var instanceName = this.GetParameterValue<string>(parameters, "InstanceName", this.InstanceName);
            // With the fallback count of 0, the short-batch test at the end of the loop can never
            // pass, so the loop stops only on an empty batch or one of the other exits.
            var numberOfRecords = this.GetParameterValue<int>(parameters, "NumberOfRecords", 0);
            // Becomes the command timeout in seconds, where 0 lets the ADO.NET command wait
            // without limit.
            var timeout = this.GetParameterValue<int>(parameters, "Timeout", 0);
            long? startFromTimestamp = this.GetParameterValue<long>(parameters, "Timestamp", -1L);
            // -1 means no start timestamp was given. Null then selects file mode, where the
            // timestamp is read from the file and saved after each batch.
            if (startFromTimestamp == -1)
            {
                startFromTimestamp = null;
            }

            #endregion

            var tsPath = GetTimestampFilePath(instanceName);

            var getTimestampResult = await GetTimestamp(tsPath, startFromTimestamp).ConfigureAwait(false);

            while (true)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    this.LogInfo($"({this.InstanceName}) Otrzymano sygnał do przerwania... job kończy zadanie");

                    return false;
                }

                // The cancellationToken of Execute reaches both the query and the pipeline, so a
                // cancelled read is not retried and the run ends with false.
                PricesDto data;
                try
                {
                    data = await repositoryRetryPipeline.ExecuteAsync(async token =>
                        await GetPriceData(connectionString, instanceName, getTimestampResult.Timestamp, numberOfRecords, timeout, cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
                }
                catch (Exception) when (cancellationToken.IsCancellationRequested)
                {
                    this.LogInfo($"({this.InstanceName}) Otrzymano sygnał do przerwania... job kończy zadanie");

                    return false;
                }

                // GetPriceData also returns an empty batch when the procedure's new timestamp
                // cannot be parsed, so that case ends the run as if all data had been fetched.
                if (data == null || !data.Prices.Any())
                {
                    this.LogInfo($"({this.InstanceName})Pobrano wszystkie dane");
                    break;
                }

                this.LogInfo($"({instanceName})Pobrano {data.Prices.Count} rekordów (new ts={data.NewTimestamp ?? -1L})");

                // GetPriceData leaves NewTimestamp null when the output is 0. Nothing is saved
                // then, so the next read would start from the same timestamp; the loop stops here
                // instead, and the run still returns true.
                if (data.NewTimestamp == null)
                {
                    this.LogError($"({instanceName})Brak nowego timestampa przy jednoczesnym zwróceniu danych przez procedurę składowaną");
                    break;
                }

                // The list is data.Prices itself, not a copy, so the Clear below also empties
                // data.Prices.
                var dataToSend = new PricesToSendDto
                {
                    List = data.Prices
                };

                // The body is built once, so every retry posts exactly the same JSON.
                var body = JsonConvert.SerializeObject(dataToSend);
                var resultDto = await sendToCentralRetryPipeline.ExecuteAsync(async token =>
                    await Host.SendPostRequest(this, instanceName, $"{baseUrl}/api/WholesaleAndClientAppData/DaneOCenachZHurtowniIAplikacjiKlienckiej", null, body, null).ConfigureAwait(false)).ConfigureAwait(false);

                // A failed result reaches this point only after all retries. A null result
                // contributes an empty prefix to _lastErrorMessage, because concatenating a null
                // string yields "".
                if (resultDto == null || !resultDto.Success) 
                {
                    this.LogError($"({instanceName})Wysyłka nie powiodła się: Możliwe przyczyny: nieprawidłowy kod HTTP od centrali lub brak tokena");
                    this._lastErrorMessage = resultDto?.ErrorMessage + ". Wysyłka nie powiodła się: Możliwe przyczyny: nieprawidłowy kod HTTP od centrali lub brak tokena";
                    return false;
                }

                // The timestamp is saved only after the central server accepts the batch. If the
                // run stops before this point, the next run sends the batch again instead of
                // skipping it.
                if (await SaveTimestamp(data.NewTimestamp, getTimestampResult.ShouldSaveTimestamp, tsPath, instanceName).ConfigureAwait(false) == false)
                {
                    this._lastErrorMessage = "Nie udało się zapuisać timestampa";
                    return false;
                }

                // Example with 20000 records per batch: a batch of 20000 rows loops again, and a
                // batch of 12345 rows is taken as the last one.
                if (data.Prices.Count < numberOfRecords)
                {
                    this.LogInfo($"({instanceName})Pobrano wszystkie dane");
                    break;
                }

                dataToSend.List.Clear();

                // With an explicit start timestamp nothing is written to the file, so the position
                // advances here in memory. In file mode the next GetTimestamp reads back the value
                // just saved.
                if (startFromTimestamp != null)
                {
                    startFromTimestamp = data.NewTimestamp.Value;
                }

                getTimestampResult = await GetTimestamp(tsPath, startFromTimestamp).ConfigureAwait(false);
            }

            return true;
        }

        /// <summary>
        /// Maps the host's environment name to the central server address. Any name other than the
        /// three listed gets the dev address.
        /// </summary>
        private static string GetBaseUrl(string environment)
        {
            switch (environment)
            {
                case "dev":
                    return "http://localhost:8097";
                case "stage":
                    return "https://varasto-stage.example:8443";
                case "production":
                    return "https://central.example";
                default: return "http://localhost:8097";
            }
        }
        /// <summary>
        /// Returns a relative path under a Timestamp folder, so each instance keeps its own
        /// position. For example, instance "1" uses ts_price.txt and instance "2" uses
        /// ts_price2.txt.
        /// </summary>
        private static string GetTimestampFilePath(string instanceName)
        {
            var postfix = instanceName == "1" ? "" : instanceName; //W przypadku pierwszej instancji jest domyślna nazwa
            return Path.Combine("Timestamp", "ts_price" + postfix + ".txt");
        }
        /// <summary>
        /// Returns the explicit start timestamp with saving turned off, or the file's value with
        /// saving turned on. Whatever the file read yields, including -1 or 0, is passed to the
        /// procedure unchanged.
        /// </summary>
        private async Task<GetTimestampResult> GetTimestamp(string tsPath, long? startFromTimestamp)
        {
            var timestamp = 0L;  
            var shouldSaveTimestamp = true;
            
            if (startFromTimestamp != null)
            {
                timestamp = startFromTimestamp.Value;
                shouldSaveTimestamp = false;
            }
            else
            {
                timestamp = await timestampService.GetTimestamp(tsPath).ConfigureAwait(false);                                
            }

            return new GetTimestampResult(timestamp, shouldSaveTimestamp);
        }
        /// <summary>
        /// Writes only in file mode; with an explicit start timestamp it reports success without
        /// touching the file. A null timestamp would be written as 0, but Execute calls this only
        /// after checking that NewTimestamp is set.
        /// </summary>
        private async Task<bool> SaveTimestamp(long? newTimestamp, bool shouldSaveTimestamp, string tsPath, string instanceName)
        {
            var timestampToSave = 0L;
            if(newTimestamp != null)
            {
                timestampToSave = newTimestamp.Value;
            }
            if (shouldSaveTimestamp)
            {
                if (!await timestampService.SaveTimestamp(timestampToSave, tsPath).ConfigureAwait(false))
                {
                    this.LogError($"({instanceName})SendDataToCentral - Nie udało się zapisać timestampa");
                    return false;
                }                
            }
            return true;
        }
        private async Task<PricesDto> GetPriceData(string connectionString, string instanceName, long timestamp, int numberOfRecords, int timeout, CancellationToken cancellationToken)
        {
            var result = new PricesDto();
            var stopWatch = new Stopwatch();

            var list = new List<PriceDto>();

            try
            {
                using (var conn = new SqlConnection(connectionString))
                {
                    await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

                    // Started after the connection opens, so the logged time covers only the query
                    // and the row reading.
                    stopWatch.Start();

                    using (SqlCommand command = new SqlCommand("dbo.KHS_GH_DANE_ZWROC", conn))
                    {
                        command.CommandTimeout = timeout;
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("SEKCJA", "CENY");
                        command.Parameters.AddWithValue("TS", timestamp);
                        command.Parameters.AddWithValue("LICZBA_REKORDOW", numberOfRecords);

                        // Output parameter for the next start timestamp. ADO.NET fills its Value
                        // only once the reader is closed.
                        var newTimestampParameter = new SqlParameter("@R_TS", SqlDbType.BigInt);
                        newTimestampParameter.Direction = ParameterDirection.Output;
                        command.Parameters.Add(newTimestampParameter);

                        var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);

                        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                        {
                            if (cancellationToken.IsCancellationRequested)
                            {
                                throw new OperationCanceledException(cancellationToken);
                            }

                            var record = new PriceDto();

                            record.SellingPointId = reader.GetString(reader.GetOrdinal("MHD_ID_PS"));
                            record.ProductId = reader.GetString(reader.GetOrdinal("ID_TOWARU"));
                            // KOD_KRESKOWY may be NULL, which gives a null Barcode. The other
                            // columns are read without a NULL check.
                            record.Barcode = await (reader.IsDBNullAsync(reader.GetOrdinal("KOD_KRESKOWY")).ConfigureAwait(false)) ? null : reader.GetString(reader.GetOrdinal("KOD_KRESKOWY"));
                            record.Price = reader.GetDecimal(reader.GetOrdinal("CENA"));
                            record.Timestamp = reader.GetInt64(reader.GetOrdinal("TS"));

                            list.Add(record);
                        }

                        // Closing the reader here is what makes the @R_TS output readable below.
                        reader.Close();

                        stopWatch.Stop();

                        this.LogInfo($"({instanceName})GetPriceData: Query time {stopWatch.ElapsedMilliseconds} ms");

                        var newTimestamp = 0L;
                        // The new timestamp is checked only for a non-empty batch. A DBNull output
                        // becomes an empty string and fails the parse; the rows are then dropped
                        // and an empty batch is returned.
                        if (list.Any())
                        {
                            var isParsed = newTimestampParameter.Value != null && long.TryParse(newTimestampParameter.Value.ToString(), out newTimestamp);
                            if (!isParsed)
                            {
                                this.LogInfo($"({instanceName})Niepoprawny format zwroconego timestamp z procedury skladowanej");
                                result.Prices = new List<PriceDto>();

                                return result;
                            }                          
                        }

                        // A zero, whether from an empty batch or parsed from the output, leaves
                        // NewTimestamp null.
                        if (newTimestamp != 0)
                        {
                            result.NewTimestamp = newTimestamp;
                        }
                            
                        result.Prices = list;
                    }

                    return result;
                }
            }
            catch (Exception e)
            {
                this.LogError($"({instanceName})Błąd w trakcie pobierania danych z cenami", e);
                throw;
            }
        }
        /// <summary>
        /// Builds the parameter descriptions on the first call and returns the same list on later
        /// calls.
        /// </summary>
        public override IList<Parameter> GetParameters()
        {
            if (this._parameters == null)
            {
                this._parameters = new List<Parameter>
                {
                    new Parameter
                    {
                        Name        = "InstanceName",
                        Description = "Nazwa instancji",
                        DisplayName = "Nazwa instancji",
                        ReadOnly  = true,
                        Type        =  ParameterTypes.Source,
                        ValueType   = ParameterValueType.Memo,
                        Visable     = false
                    },
                    new Parameter
                    {
                        Name          = "NumberOfRecords",
                        DefaultValue  ="20000",
                        Description   = "Ilość rekordów",
                        DisplayName   = "Ilość rekordów",
                        ReadOnly  = true,
                        Type          =  ParameterTypes.Source,
                        ValueType     = ParameterValueType.Int ,  
                        Visable       = false
                    },
                    new Parameter
                    {
                        Name          = "Timeout",
                        DefaultValue  ="300",
                        Description   = "Timeout w sekundach",
                        DisplayName   = "Timeout w sekundach",
                        ReadOnly  = true,
                        Type          =  ParameterTypes.Source,
                        ValueType     = ParameterValueType.Int ,  
                        Visable       = false
                    },
                    new Parameter
                    {
                        Name          = "Timestamp",
                        DefaultValue  =null,
                        Description   = "Timestamp przydatny przy wywołaniu zdalnym joba plugina (Opcjonalny)",
                        DisplayName   = "Timestamp przydatny przy wywołaniu zdalnym joba plugina (Opcjonalny)",
                        ReadOnly  = true,
                        Type          =  ParameterTypes.Source,
                        ValueType     = ParameterValueType.Numeric ,  
                        Visable       = false
                    },
                };
            }
            return this._parameters;
        }
        protected override string GetAuthKey()
        {
            return "YOUR_AUTH_KEY";
        }
    }
}
