/*
 * Fetches special-offer data from a central HTTP service and hands it to a SQL Server stored
 * procedure. Execute picks the service address from the host's environment name, sends a GET
 * through the Host with a retry pipeline, and on success passes the response's string form to
 * SaveSpecialOffer under a second retry pipeline. Both pipelines are built once in the constructor
 * and reused by every Execute call, while baseUrl is overwritten on each call.
 */
using Dravodor.VarastoStore.PluginInterface;
using Polly;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Dravodor.VarastoStore.SpecialOfferPlugin
{
    public class SpecialOfferPlugin : VarastoPluginAbstractV5
    {
        private readonly ResiliencePipeline<CentralResultDTO> sendToCentralPipeline;
        private readonly ResiliencePipeline<bool> savePipeline;
        private string baseUrl;
        private IList<Parameter> _parameters;

        public SpecialOfferPlugin()
        {
            // Retries when the request throws or returns a result with Success false, up to three
            // more times 10 seconds apart, so at most four attempts; a null result is not retried.
            sendToCentralPipeline = new ResiliencePipelineBuilder<CentralResultDTO>()
                .AddRetry(new Polly.Retry.RetryStrategyOptions<CentralResultDTO>
                {
                    ShouldHandle = args => new ValueTask<bool>(args.Outcome.Exception != null || (args.Outcome.Result != null && !args.Outcome.Result.Success)),
                    Delay = TimeSpan.FromSeconds(10),
                    MaxRetryAttempts = 3
                })
                .Build();
            // Retries a failed save up to three times 30 seconds apart; because SaveSpecialOffer
            // returns true or rethrows, retries are driven by exceptions, and the last one
            // propagates out of Execute.
            savePipeline = new ResiliencePipelineBuilder<bool>()
                .AddRetry(new Polly.Retry.RetryStrategyOptions<bool>
                {
                    ShouldHandle = args => new ValueTask<bool>(args.Outcome.Exception != null || !args.Outcome.Result),
                    MaxRetryAttempts = 3,
                    Delay = TimeSpan.FromSeconds(30)
                })
                .Build();
        }

        public override async Task<bool> Execute(string connectionString, IList<Parameter> parameters, CancellationToken cancellationToken)
        {
            baseUrl = GetBaseUrl(Host.GetEnvironmentName());
            // Reads the "InstanceName" entry from the supplied parameters, passing the plugin's
            // own InstanceName as the third argument; the value tags every log line and the
            // request.
            var instanceName = GetParameterValue<string>(parameters, "InstanceName", InstanceName);
            var result = await sendToCentralPipeline.ExecuteAsync(async token => await Host.SendGetRequest(this, instanceName,
                                                                         $"{baseUrl}/api/SpecialOffer",
                                                                         null,
                                                                         null,
                                                                         ResultType.Json).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
            // Catches both a null result, which the pipeline does not retry, and a result still
            // unsuccessful after all four attempts.
            if (result == null || !result.Success)
            {
                LogError("Brak danych z centrali");
                return false;
            }
            // The response payload's ToString() becomes the XML text sent to the stored procedure.
            return await savePipeline.ExecuteAsync(async token => await SaveSpecialOffer(connectionString, instanceName, result.Result.ToString(), cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
        }

        private async Task<bool> SaveSpecialOffer(string connectionString, string instanceName, string xml, CancellationToken cancellationToken)
        {
            var stopWatch = new Stopwatch();

            try
            {
                using (var conn = new SqlConnection(connectionString))
                {
                    await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
                    // Started after the connection opens, so the logged time covers only the
                    // procedure call.
                    stopWatch.Start();
                    using (var command = new SqlCommand("dbo.CBT_IHURT_PROMOCJE_IMPORT", conn))
                    {
                        command.CommandTimeout = 120;
                        command.CommandType = CommandType.StoredProcedure;
                        // Typed as Xml, so the server parses the string; malformed text makes the
                        // call throw, which reaches the catch below and then the save pipeline's
                        // retry.
                        var xmlParameter = new SqlParameter("@XML_PROMOCJE", SqlDbType.Xml)
                        {
                            Value = xml
                        };
                        command.Parameters.Add(xmlParameter);
                        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                        stopWatch.Stop();
                        LogInfo($"({instanceName})SaveSpecialOffer: Query time {stopWatch.ElapsedMilliseconds} ms");
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                // Logs every failed attempt, then rethrows so savePipeline can see the exception
                // and decide whether to retry.
                LogError($"({instanceName})Błąd w trakcie zapisu danych promocji", e);
                throw;
            }
        }

        public override IList<Parameter> GetParameters()
        {
            // Built once and cached, so every call returns the same list instance.
            if (_parameters == null)
            {
                _parameters = new List<Parameter> {
                new Parameter{  Name = "InstanceName",
                    Description = "Nazwa instancji",
                    DisplayName = "Nazwa instancji",
                    ReadOnly = true,
                    Type = ParameterTypes.System,
                    Visable = false,
                    ValueType = ParameterValueType.String } 
                };
            }

            return _parameters;
        }

        private static string GetBaseUrl(string environment)
        {
            // Any unrecognised name, including null, falls to the default and gets the dev
            // address.
            switch (environment)
            {
                case "dev":
                    return "http://localhost:8097";

                case "stage":
                    return "https://stage.central.example:8443";

                case "production":
                    return "https://central.example";

                default:
                    return "http://localhost:8097";
            }
        }

        protected override string GetAuthKey()
        {
            return "YOUR_AUTH_KEY";
        }
    }
}
