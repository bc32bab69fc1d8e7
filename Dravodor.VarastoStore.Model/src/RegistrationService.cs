/*
 * Registers this client with the OAuth server once per instance, then tracks its approval. The
 * record is saved as indented JSON in a per-instance file in the working directory. With no stored
 * record, a call sends the registration through a retry pipeline and saves a New record on
 * success. Later calls poll the status through a second pipeline, unless the record is approved
 * for this client's login, and save the answer. The last saved record is cached with its instance
 * name.
 */
using Dravodor.VarastoStore.Model.Entities;
using Dravodor.VarastoStore.Model.OAuth;
using NLog;
using Polly;
using Polly.Retry;
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.IO;

namespace Dravodor.VarastoStore.Model
{
    public class RegistrationService : IRegistrationService, IAutoServiceRegister
    {
        private readonly IOAuthService oAuthService;
        private readonly ILogger logger;
        private readonly ResiliencePipeline<bool> gatewayRegistrationPipeline;
        private readonly ResiliencePipeline<RegistrationStatus> gatewayCheckStatusPipeline;
        private RegistrationInfo? cachedRegistrationInfo = null;
        private string cachedInstanceName = null;

        public RegistrationService(IOAuthService oAuthService, ILogger logger)
        {
            this.oAuthService = oAuthService;
            this.logger = logger;

            #region gatewayRegistrationPipeline

            // Each retry strategy allows three retries 10 seconds apart. The false-result strategy
            // is outermost, and a thrown call also reaches it with a default false result. A
            // steady false therefore makes 4 calls, while a call that keeps throwing makes 4 × 4 =
            // 16 calls before the exception escapes.
            var falseResultRetry = new RetryStrategyOptions<bool>
            {
                ShouldHandle = args => new ValueTask<bool>(!args.Outcome.Result),
                MaxRetryAttempts = 3,
                Delay = TimeSpan.FromSeconds(10),
            };

            var exceptionRetry = new RetryStrategyOptions<bool>
            {
                ShouldHandle = args => new ValueTask<bool>(args.Outcome.Exception != null),
                MaxRetryAttempts = 3,
                Delay = TimeSpan.FromSeconds(10),
            };

            gatewayRegistrationPipeline = new ResiliencePipelineBuilder<bool>()
                .AddRetry(falseResultRetry)
                .AddRetry(exceptionRetry)
                .Build();

            #endregion

            #region gatewayCheckStatusPipeline

            // The status pipeline uses the same layout: the outer strategy retries an Invalid
            // status, and each of its attempts has its own three exception retries.
            var invalidStatusRetry = new RetryStrategyOptions<RegistrationStatus>
            {
                ShouldHandle = args => new ValueTask<bool>(args.Outcome.Result == RegistrationStatus.Invalid),
                MaxRetryAttempts = 3,
                Delay = TimeSpan.FromSeconds(10),
            };

            var checkStatusExceptionRetry = new RetryStrategyOptions<RegistrationStatus>
            {
                ShouldHandle = args => new ValueTask<bool>(args.Outcome.Exception != null),
                MaxRetryAttempts = 3,
                Delay = TimeSpan.FromSeconds(10),
            };

            gatewayCheckStatusPipeline = new ResiliencePipelineBuilder<RegistrationStatus>()
                .AddRetry(invalidStatusRetry)
                .AddRetry(checkStatusExceptionRetry)
                .Build();
            #endregion

        }

        /// <summary>
        /// Returns the pipeline's result on first registration, and true on every later path,
        /// approved or not. A stored record whose login differs from this client's login is
        /// re-checked and rewritten with the current login.
        /// </summary>
        public async Task<bool> Register(string clientId, string clientSecret, string additionalInfo, string instanceName)
        {
            var registrationInfo = GetRegistrationInfo(instanceName);

            if (!IsRegistered(registrationInfo))
            {
                logger.Info("Registering new client in oAuth Server...");

                var result = await gatewayRegistrationPipeline.ExecuteAsync(async cancellationToken =>
                {
                    return await oAuthService.RegisterNewClient(
                                clientId,
                                clientSecret,
                                additionalInfo).ConfigureAwait(false);
                }).ConfigureAwait(false);

                if (result)
                {
                    logger.Info("Registration completed, but we need to wait for approval");

                    // The stored ClientId is the server-side login derived from clientId, which is
                    // the value IsRegistrationValid compares.
                    registrationInfo = new RegistrationInfo()
                    {
                        ClientId = oAuthService.GetAuthServerLogin(clientId),
                        Status = RegistrationStatus.New,
                        RegistrationDate = DateTime.Now
                    };
                    SaveRegistrationInfo(instanceName, registrationInfo);
                }

                return result;
            }

            if (!IsRegistrationValid(registrationInfo, clientId))
            {
                // If the status pipeline finally throws, nothing is saved and the exception leaves
                // Register.
                var registrationStatus = await gatewayCheckStatusPipeline.ExecuteAsync(async cancellationToken =>
                {
                    return await oAuthService.CheckRegistrationStatus(clientId).ConfigureAwait(false);
                }).ConfigureAwait(false);

                // RegistrationDate is carried over from the earlier record, and
                // RegistrationApproved is set only for an Approved answer. Once approval is saved,
                // later calls skip the status check.
                SaveRegistrationInfo(instanceName, new RegistrationInfo()
                {
                    ClientId = oAuthService.GetAuthServerLogin(clientId),
                    RegistrationDate = registrationInfo.RegistrationDate,
                    Status = registrationStatus,
                    RegistrationApproved = registrationStatus == RegistrationStatus.Approved ? DateTime.Now : null
                });

                return true;
            }
            else
                return true;
        }

        /// <summary>
        /// File errors are only logged, and the cache is updated regardless, so this process uses
        /// the new record even if it was not written.
        /// </summary>
        private void SaveRegistrationInfo(string instanceName, RegistrationInfo registrationInfo)
        {
            try
            {
                var regJson = JsonConvert.SerializeObject(registrationInfo, Formatting.Indented);

                File.WriteAllText(GetRegistrationFileName(instanceName), regJson);

            }
            catch (Exception ex)
            {
                logger.Error(ex, "Błąd zapisu statusu rejestracji");
            }
            cachedRegistrationInfo = registrationInfo;
            cachedInstanceName = instanceName;
        }

        /// <summary>
        /// Instance "1" keeps the plain name Registration.json, while any other instance, such as
        /// "2", gets Registration_2.json.
        /// </summary>
        private static string GetRegistrationFileName(string instanceName) => instanceName == "1" ? "Registration.json" : $"Registration_{instanceName}.json";

        /// <summary>
        /// A missing file is logged as a warning and an unreadable one as an error. Both give null,
        /// which Register treats as not registered, so it registers again.
        /// </summary>
        private RegistrationInfo? GetRegistrationInfo(string instanceName)
        {
            // The cache holds the record last saved, and serves only the instance it was saved for.
            if (cachedRegistrationInfo != null && cachedInstanceName == instanceName) { return cachedRegistrationInfo; }
            try
            {
                var registrationFile = GetRegistrationFileName(instanceName);
                if (File.Exists(registrationFile))
                {
                    var regJson = File.ReadAllText(registrationFile);
                    return JsonConvert.DeserializeObject<RegistrationInfo>(regJson);
                }

                logger.Warn("No registration file ({RegistrationFile}) found.", registrationFile);

                return null;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error during reading registration information");
                return null;
            }
        }

        private static bool IsRegistered(RegistrationInfo? registrationInfo) => registrationInfo != null;

        private bool IsRegistrationValid(RegistrationInfo? registrationInfo, string clientId)
        {
            if (registrationInfo == null) { return false; }

            if (registrationInfo.ClientId != oAuthService.GetAuthServerLogin(clientId)) { return false; }

            if (registrationInfo.Status == RegistrationStatus.Approved) { return true; }

            return false;
        }
    }
}
