/*
 * Scheduled job that reads wholesale data from the store repository in batches keyed by a
 * timestamp and sends each batch to central, keeping its position in a per-instance timestamp
 * file. Execute first checks a central flag, then works out the start timestamp and logs in. It
 * then loops: fetch a batch with retries, send it, save the new timestamp, and go on while batches
 * come back full. When the run was started for an instruction, its outcome is reported back
 * through SendConfirmation as completed or error. Job data may set a start timestamp, in which
 * case the file is neither read nor written.
 */
using NLog;
using Polly;
using Quartz;
using Quartz.Spi;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Dravodor.VarastoStore.Model
{
    /// <summary>
    /// Quartz does not start this job again for the same job key while a run of it is still going,
    /// so two such runs never share the timestamp file.
    /// </summary>
    [DisallowConcurrentExecution]
    public class SendWholesaleDataJob : VarastoJob
    {
        public const string Name = "SendWholesaleDataJob";
        private readonly Logger logger;
        private IRepositoryFactory<IStoreRepository> storeRepositoryFactory;
        private IServiceFactory<IVarastoCentralService> varastoCentralServiceFactory;
        private readonly ITimestampService timestampService;
        private readonly IFileService fileService;
        private Polly.Retry.RetryPolicy<IList<WholesaleAndClientAppDataDTO>> repositoryRetryPolicy;
        public SendWholesaleDataJob(ISchedulerFactory schedulerFactory, IJobFactory jobFactory,
                                    IVarastoMediatorService varastoMediatorService, Logger logger, IRepositoryFactory<IStoreRepository> storeRepositoryFactory,
                                    IServiceFactory<IVarastoCentralService> varastoCentralServiceFactory, ITimestampService timestampService, IFileService fileService) :
            base(schedulerFactory, jobFactory, varastoMediatorService)
        {
            this.logger = logger;
            this.storeRepositoryFactory = storeRepositoryFactory;
            this.varastoCentralServiceFactory = varastoCentralServiceFactory;
            this.timestampService = timestampService;
            this.fileService = fileService;
            // A read is retried when it returns null or throws, up to 3 more times with 30 seconds
            // between tries, so a failing read blocks about 90 seconds; after the last try the
            // null result or the exception is passed on.
            this.repositoryRetryPolicy = Policy.HandleResult<IList<WholesaleAndClientAppDataDTO>>(x => x == null)
                                        .Or<Exception>()
                                        .WaitAndRetry(3, retryAttempt => TimeSpan.FromSeconds(30));
        }

        public override async Task Execute(IJobExecutionContext context)
        {
            SetDbInstanceName(context);
            var storeRepository = storeRepositoryFactory.GetRepository(instanceName);
            var varastoCentralService = varastoCentralServiceFactory.GetService(instanceName);
            var result = varastoCentralService.GetParameterFromToken<bool?>(Consts.VarastoCentral.DisableWholesaleSendJob);

            // Only an explicit false lets the job run; a missing flag (null) counts as disabled,
            // just like true.
            if (result==null || result.Value)
            {
                logger.Warn("This job is disabled in the central");
                return;
            }

                
            logger.Info($"{Name}({instanceName}) - start");
            // Declared outside the try so the catch block can still report errors for the
            // instruction.
            Guid? instructionId = null;
            try
            {
                var tsPath = fileService.CheckFilePathAndCreateFolderIfDoesNotExist(GetTimestampFilePath());
                long? startFromTimestamp;
                GetParametersFromJobData(context, out instructionId, out startFromTimestamp);
                // A start timestamp from job data wins over the file and turns off saving, so such
                // a run leaves the stored position untouched.
                var getTimestampResult = await GetTimestamp(tsPath, startFromTimestamp).ConfigureAwait(false);
                long? newTimestamp = null;

                    varastoCentralService.LoginUser();
                    var timeout = varastoCentralService.GetTimeoutFromTokenParameters(Consts.VarastoCentral.TimeoutStoreSendWholesale);
                    var numberOfRecords = varastoCentralService.GetNumberOfRecords(Consts.VarastoCentral.NumberOfRecordInPackageForStore);
                    var timestamp = getTimestampResult.Timestamp;
                    IList<WholesaleAndClientAppDataDTO> data;
                    do
                    {
                        if (context.CancellationToken.IsCancellationRequested)
                        {
                            logger.Info($"({instanceName}) Otrzymano sygnał do przerwania... job kończy zadanie");
                            return;
                        }
                        // The first pass reads from the start timestamp and later passes from the
                        // one the previous read put out: for example, start at 1000, a batch
                        // returns 1500, and the next read starts at 1500.
                        data = repositoryRetryPolicy.Execute(() => storeRepository.GetWholesaleData(newTimestamp ?? timestamp, numberOfRecords, timeout, out newTimestamp));
                        // Null after every retry is a failed read, not the end of the data.
                        if (data == null)
                            throw new InvalidOperationException($"({instanceName})Procedura składowana nie zwróciła poprawnych danych");
                        if (data != null && data.Any())
                        {
                            logger.Info($"({instanceName})Pobrano {data.Count()} rekordów");
                            // With data but no new timestamp the next position is unknown, so the
                            // batch is not sent and the job stops.
                            if (newTimestamp == null)
                            {
                                logger.Error($"({instanceName})Brak nowego timestampa przy jednoczesym zwróceniu danych przez procedurę składowaną");
                                if (instructionId.HasValue)
                                    SendConfirmation(new ConfirmInstructionDTO(instructionId.Value, InstructionStatus.Error, $"({instanceName})Brak nowego timestampa przy jednoczesym zwróceniu danych przez procedurę składowaną"));
                                return;
                            }

                            // On failure the timestamp is not saved, so the next run reads the
                            // same batch again.
                            if (!varastoCentralService.SendWholesaleData(new WholesaleAndClientAppDataDTOList()
                            {
                                WholesaleAndClientAppDataList = data
                            }))
                            {
                                logger.Error($"({instanceName})Wysyłka nie powiodła się: Możliwe przyczyny: nieprawidłowy kod HTTP od centrali lub brak tokena");
                                if (instructionId.HasValue)
                                    SendConfirmation(new ConfirmInstructionDTO(instructionId.Value, InstructionStatus.Error, "Wysyłka nie powiodła się: Możliwe przyczyny: nieprawidłowy kod HTTP od centrali lub brak tokena"));
                                return;
                            }
                            else
                            {
                                // The timestamp advances only after a successful send; if it
                                // cannot be written, the job stops.
                                if (!await SaveTimestamp(newTimestamp, getTimestampResult.ShouldSaveTimestamp, tsPath).ConfigureAwait(false))
                                    return;
                            }
                        }
                        else
                        {
                            logger.Debug($"({instanceName})Pobrano wszystkie dane");
                            if (instructionId.HasValue)
                                SendConfirmation(new ConfirmInstructionDTO(instructionId.Value, InstructionStatus.CompletedJob, null));
                            return;

                        }
                    } while (data.Count() >= numberOfRecords);
                    logger.Debug($"({instanceName})Pobrano wszystkie dane");
                    if (instructionId.HasValue)
                        SendConfirmation(new ConfirmInstructionDTO(instructionId.Value, InstructionStatus.CompletedJob, null));
                
            }
            catch (Exception e)
            {
                logger.Error(e, $"{Name}({instanceName}) - błąd w pobieraniu i wysyłaniu danych do centrali ");
                if (instructionId.HasValue)
                    SendConfirmation(new ConfirmInstructionDTO(instructionId.Value, InstructionStatus.Error, e.Message));
            }
            finally
            {
                // Runs on the early returns inside the try too, but not for the disabled case,
                // which returns before the try.
                logger.Info($"{Name}({instanceName}) - stop");
            }
        }

        private string GetTimestampFilePath()
        {
            // Instance "1" or no name uses Timestamp/ts.txt; any other, such as "3", gets
            // Timestamp/ts3.txt.
            if (instanceName == "1" || string.IsNullOrWhiteSpace(instanceName))
                return Path.Combine("Timestamp", "ts.txt");
            else
                return Path.Combine("Timestamp", $"ts{instanceName}.txt");
        }

        private void GetParametersFromJobData(IJobExecutionContext context, out Guid? instructionId, out long? startFromTimestamp)
        {
            instructionId = null;
            startFromTimestamp = null;
            // If the stored value is not a Guid, the as cast leaves instructionId null.
            if (context.MergedJobDataMap.Contains(GenericPluginJob.InstructionIdNameConst))
            {
                // ManualJobService puts the instruction's Guid under this key.
                instructionId = context.MergedJobDataMap.Get(GenericPluginJob.InstructionIdNameConst) as Guid?;
            }

            if (context.MergedJobDataMap.Contains("timestamp"))
            {
                // The stored value must be a boxed long; any other type, even an int, throws
                // InvalidCastException here.
                startFromTimestamp = (long)context.MergedJobDataMap.Get("timestamp");
            }

        }

        private async Task<GetTimestampResult> GetTimestamp(string tsPath, long? startFromTimestamp)
        {
            long timestamp = 0;
            bool shouldSaveTimestamp = true;
            if (startFromTimestamp.HasValue)
            {
                timestamp = startFromTimestamp.Value;
                shouldSaveTimestamp = false;
            }
            else
                timestamp = await timestampService.GetTimestamp(tsPath).ConfigureAwait(false);
            return new GetTimestampResult(timestamp, shouldSaveTimestamp);

        }

        private async Task<bool> SaveTimestamp(long? newTimestamp, bool shouldSaveTimestamp, string tsPath)
        {
            // A null newTimestamp would be saved as 0, though Execute only calls this with a
            // value.
            long timestamp = 0;
            if (newTimestamp != null)
            {
                timestamp = newTimestamp.Value;
            }
            // When saving is off, this reports success without touching the file.
            if (shouldSaveTimestamp)
            {
                if (!await timestampService.SaveTimestamp(timestamp, tsPath).ConfigureAwait(false))
                {
                    logger.Error($"({instanceName})SendDataToCentral - Nie udało się zapisać timestampa");
                    return false;
                }
            }
            return true;
        }
    }
}
