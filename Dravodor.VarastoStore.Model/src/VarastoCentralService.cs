/*
 * Keeps an authenticated session with the central server and sends every call to it through Polly
 * retry pipelines. Credentials come from the identity provider and are cached for an hour.
 * LoginUser can register the instance, then gets a token and parses the token's parameter JSON
 * into a dictionary that the cron, timeout and record-count getters read. Each gateway call other
 * than login reads the Token property inside its pipeline lambda, so when a retry strategy calls
 * LoginUser(true) after an UnauthorizedAccessException, the next attempt uses the fresh token.
 * After the first successful login, later logins push plugin-authorization and cron updates
 * through the mediator, and repeated failures push a slower instruction schedule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dravodor.VarastoStore.Model.Entities;
using Dravodor.VarastoStore.Model.Infrastructure;
using Dravodor.VarastoStore.Model.Infrastructure.Services;
using Dravodor.VarastoStore.Model.OAuth;
using Dravodor.VarastoStore.PluginInterface;
using NLog;
using Polly;
using Polly.Retry;
using Quartz;
using Seterlund.CodeGuard;
using Newtonsoft.Json;

namespace Dravodor.VarastoStore.Model
{

    /// <summary>
    /// Session state lives in the private properties and fields below and is shared by all public
    /// methods. Many of those methods call LoginUser implicitly when the token is missing or
    /// expired.
    /// </summary>
    public class VarastoCentralService : IVarastoCentralService, IAutoServiceRegister
    {

        /// <summary>
        /// Loaded by RefreshLoginDataFromIdentityProvider, which LoginUser always calls before it
        /// reads Username or Password.
        /// </summary>
        private VarastoCredentials Credentials { get; set; }
        /// <summary>
        /// Replaced by every login that reaches the gateway, and set to null if the token pipeline
        /// ends with a null result. ValidateToken treats a null token, a blank access token or a
        /// past ExpirationDate as invalid.
        /// </summary>
        private OAuthTokenResult Token { get; set; }
        /// <summary>
        /// Parsed from the Token.Parameters JSON by PrepareParameters. It keeps the previous
        /// login's values when the new token carries no parameters or they fail to parse.
        /// </summary>
        private Dictionary<string, string> Parameters { get; set; }

        /// <summary>
        /// Central endpoint of the stock rows sent by SendWholesaleDataJob.
        /// </summary>
        public const string WholesaleDataApiUri = "/api/WholesaleAndClientAppData";

        /// <summary>
        /// How long unchanged credentials are reused before the identity provider is asked again.
        /// </summary>
        private readonly TimeSpan CacheLoginDataTime = TimeSpan.FromHours(1);
        /// <summary>
        /// MinValue makes the first LoginUser call fetch credentials immediately.
        /// </summary>
        private DateTime NextLoginDataRefreshFromDB = DateTime.MinValue;
        private readonly string instanceName;
        /// <summary>
        /// Gates the mediator notifications and the failure back-off, so neither fires before the
        /// first successful login.
        /// </summary>
        private bool loggedInAtLeastOnce = false;
        /// <summary>
        /// Raised by each login attempt that ends without a valid token and reset to zero by a
        /// valid one. HandleFailedAttempts reads it to choose a slower schedule.
        /// </summary>
        private int numberOfConsecutiveFailedLoginTry = 0;

        public bool DisableClientRegistration { get; private set; } = false;

        /// <summary>
        /// One pipeline per result type of gateway call, all built once in Initialize.
        /// </summary>
        private ResiliencePipeline<OAuthTokenResult> tokenPipeline;
        private ResiliencePipeline<IList<InstructionDTO>> getInstructionPipeline;
        private ResiliencePipeline<bool> confirmInstructionPipeline;
        private ResiliencePipeline<bool> sendLogsPipeline;
        private ResiliencePipeline<CentralResultDTO> gatewayResiliencePipeline;
        private ResiliencePipeline<PluginAuthorizationResponseDto> pluginResiliencePipeline;

        private readonly ILogger logger;
        private readonly IVarastoCentralGatewayService gatewayService;
        private readonly IVarastoMediatorService varastoMediatorService;
        private readonly IRegistrationService registrationService;
        private readonly IIdentityProviderService identityProviderService;

        /// <summary>
        /// Initialize runs after the fields are set because it logs through logger. The pipeline
        /// callbacks it builds call LoginUser, which uses the injected services.
        /// </summary>
        public VarastoCentralService(
            string instanceName,
            ILogger logger, 
            IVarastoCentralGatewayService gatewayService,
            IIdentityProviderService identityProviderService,
            IVarastoMediatorService varastoMediatorService,
            IRegistrationService registrationService,
            IVarastoConfigManager varastoConfigManager
        )
        {
            this.instanceName = instanceName;
            this.logger = logger;
            this.gatewayService = gatewayService;
            this.identityProviderService = identityProviderService;
            this.varastoMediatorService = varastoMediatorService;
            this.registrationService = registrationService;
            Initialize();
        }
        /// <summary>
        /// Each builder stacks retry strategies, and Polly runs the first added strategy outermost.
        /// An attempt's outcome is seen first by the last strategy and moves outward only when that
        /// strategy does not handle it or has used up its three retries. Every strategy waits 10
        /// seconds between tries.
        /// </summary>
        private void Initialize()
        {

            // Retries up to 3 times when Login returns null, and separately up to 3 times when it
            // throws. No re-login happens here because LoginUser itself runs this pipeline.
            ResiliencePipelineBuilder<OAuthTokenResult> retryGetTokenPipelineBuilder = new ResiliencePipelineBuilder<OAuthTokenResult>().AddRetry(
                new RetryStrategyOptions<OAuthTokenResult>
                {
                    ShouldHandle = args => new ValueTask<bool>(args.Outcome.Result == null),
                    MaxRetryAttempts = 3,
                    Delay = TimeSpan.FromSeconds(10)
                }
            ).AddRetry(
                new RetryStrategyOptions<OAuthTokenResult>
                {
                    ShouldHandle = arg => new ValueTask<bool>(arg.Outcome.Exception != null),
                    MaxRetryAttempts = 3,
                    Delay = TimeSpan.FromSeconds(10)
                }
            );

            // Example: the innermost strategy ignores an UnauthorizedAccessException, so the
            // middle strategy calls LoginUser(true) and retries after 10 seconds, at most 3 times.
            // Any other exception is logged and retried by the innermost strategy up to 3 times
            // before it reaches the outer strategies.
            ResiliencePipelineBuilder<IList<InstructionDTO>> retryGetInstructionsPipelineBuilder = new ResiliencePipelineBuilder<IList<InstructionDTO>>().AddRetry(
                new RetryStrategyOptions<IList<InstructionDTO>>()
                {
                    ShouldHandle = args => new ValueTask<bool>(args.Outcome.Result == null),
                    MaxRetryAttempts = 3,
                    Delay = TimeSpan.FromSeconds(10)
                }
            ).AddRetry(
                new RetryStrategyOptions<IList<InstructionDTO>>()
                {
                    ShouldHandle = args => new ValueTask<bool>(args.Outcome.Exception is System.UnauthorizedAccessException),
                    MaxRetryAttempts = 3,
                    Delay = TimeSpan.FromSeconds(10),
                    OnRetry = args =>
                    {
                        // Forces registration and a new token. The executed lambda reads Token
                        // again on the next attempt, so that attempt uses the new value.
                        LoginUser(true);
                        return default(ValueTask);
                    },
                }
            ).AddRetry(
                new RetryStrategyOptions<IList<InstructionDTO>>()
                {
                    ShouldHandle = args => new ValueTask<bool>(args.Outcome.Exception != null && !(args.Outcome.Exception is System.UnauthorizedAccessException)),
                    MaxRetryAttempts = 3,
                    Delay = TimeSpan.FromSeconds(10),
                    OnRetry = args =>
                    {
                        // Logs each failed attempt with its exception before the next retry.
                        logger.Error(args.Outcome.Exception, "Error while sending request to central");
                        return default(ValueTask);
                    }
                }
            );

            // Same three layers as the instruction pipeline, with a false result in place of a
            // null one. ReportState also runs through this pipeline.
            ResiliencePipelineBuilder<bool> retryConfirmInstructionsPipelineBuilder = new ResiliencePipelineBuilder<bool>().AddRetry(
                new RetryStrategyOptions<bool>
                {
                    ShouldHandle = args => new ValueTask<bool>(args.Outcome.Result == false),
                    MaxRetryAttempts = 3,
                    Delay = TimeSpan.FromSeconds(10),
                }
            ).AddRetry(
                new RetryStrategyOptions<bool>()
                {
                    ShouldHandle = args => new ValueTask<bool>(args.Outcome.Exception is System.UnauthorizedAccessException),
                    MaxRetryAttempts = 3,
                    Delay = TimeSpan.FromSeconds(10),
                    OnRetry = args =>
                    {
                        LoginUser(true);
                        return default(ValueTask);
                    },
                }
            ).AddRetry(
                new RetryStrategyOptions<bool>()
                {
                    ShouldHandle = arg => new ValueTask<bool>(arg.Outcome.Exception != null && !(arg.Outcome.Exception is System.UnauthorizedAccessException)),
                    MaxRetryAttempts = 3,
                    Delay = TimeSpan.FromSeconds(10),
                    OnRetry = args =>
                    {
                        logger.Error(args.Outcome.Exception, "Error while sending request to central");
                        return default(ValueTask);
                    }
                }
            );

            // Same shape as the confirmation pipeline, but a separate instance used for log file
            // uploads.
            ResiliencePipelineBuilder<bool> retrySendLogsFilesPipelineBuilder = new ResiliencePipelineBuilder<bool>().AddRetry(
                new RetryStrategyOptions<bool>
                {
                    ShouldHandle = args => new ValueTask<bool>(args.Outcome.Result == false),
                    MaxRetryAttempts = 3,
                    Delay = TimeSpan.FromSeconds(10),
                }
            ).AddRetry(
                new RetryStrategyOptions<bool>()
                {
                    ShouldHandle = args => new ValueTask<bool>(args.Outcome.Exception is System.UnauthorizedAccessException),
                    MaxRetryAttempts = 3,
                    Delay = TimeSpan.FromSeconds(10),
                    OnRetry = args =>
                    {
                        LoginUser(true);
                        return default(ValueTask);
                    },
                }
            ).AddRetry(
                new RetryStrategyOptions<bool>()
                {
                    ShouldHandle = arg => new ValueTask<bool>(arg.Outcome.Exception != null && !(arg.Outcome.Exception is System.UnauthorizedAccessException)),
                    MaxRetryAttempts = 3,
                    Delay = TimeSpan.FromSeconds(10),
                    OnRetry = args =>
                    {
                        logger.Error(args.Outcome.Exception, "Error while sending request to central");
                        return default(ValueTask);
                    }
                }
            );

            // Shared by all generic HTTP and zip calls. Each caller turns a null final result into
            // a failed CentralResultDTO.
            ResiliencePipelineBuilder<CentralResultDTO> retrySendPipelineBuilder = new ResiliencePipelineBuilder<CentralResultDTO>().AddRetry(
                new RetryStrategyOptions<CentralResultDTO>
                {
                    ShouldHandle = arg => new ValueTask<bool>(arg.Outcome.Result == null),
                    MaxRetryAttempts = 3,
                    Delay = TimeSpan.FromSeconds(10),
                }
            ).AddRetry(
                new RetryStrategyOptions<CentralResultDTO>()
                {
                    ShouldHandle = arg => new ValueTask<bool>(arg.Outcome.Exception is System.UnauthorizedAccessException),
                    MaxRetryAttempts = 3,
                    Delay = TimeSpan.FromSeconds(10),
                    OnRetry = args =>
                    {
                        LoginUser(true);
                        return default(ValueTask);
                    },
                }
            ).AddRetry(
                new RetryStrategyOptions<CentralResultDTO>()
                {
                    ShouldHandle = arg => new ValueTask<bool>(arg.Outcome.Exception != null && !(arg.Outcome.Exception is System.UnauthorizedAccessException)),
                    MaxRetryAttempts = 3,
                    Delay = TimeSpan.FromSeconds(10),
                    OnRetry = args =>
                    {
                        logger.Error(args.Outcome.Exception, "Error while sending request to central");
                        return default(ValueTask);
                    }
                }
            );

            // Besides a null response, the outer strategy also retries a response whose List is
            // null.
            ResiliencePipelineBuilder<PluginAuthorizationResponseDto> retryPluginAuthorizationPipeline = new ResiliencePipelineBuilder<PluginAuthorizationResponseDto>().AddRetry(
                new RetryStrategyOptions<PluginAuthorizationResponseDto>
                {
                    ShouldHandle = arg => new ValueTask<bool>(arg.Outcome.Result == null || arg.Outcome.Result.List == null),
                    MaxRetryAttempts = 3,
                    Delay = TimeSpan.FromSeconds(10),
                }
            ).AddRetry(
                new RetryStrategyOptions<PluginAuthorizationResponseDto>()
                {
                    ShouldHandle = arg => new ValueTask<bool>(arg.Outcome.Exception is System.UnauthorizedAccessException),
                    MaxRetryAttempts = 3,
                    Delay = TimeSpan.FromSeconds(10),
                    OnRetry = args =>
                    {
                        LoginUser(true);
                        return default(ValueTask);
                    },
                }
            ).AddRetry(
                new RetryStrategyOptions<PluginAuthorizationResponseDto>()
                {
                    ShouldHandle = arg => new ValueTask<bool>(arg.Outcome.Exception != null && !(arg.Outcome.Exception is System.UnauthorizedAccessException)),
                    MaxRetryAttempts = 3,
                    Delay = TimeSpan.FromSeconds(10),
                    OnRetry = args =>
                    {
                        logger.Error(args.Outcome.Exception, "Error while sending request to central");
                        return default(ValueTask);
                    }
                }
            );

            tokenPipeline = retryGetTokenPipelineBuilder.Build();
            getInstructionPipeline = retryGetInstructionsPipelineBuilder.Build();
            confirmInstructionPipeline = retryConfirmInstructionsPipelineBuilder.Build();
            sendLogsPipeline = retrySendLogsFilesPipelineBuilder.Build();
            gatewayResiliencePipeline = retrySendPipelineBuilder.Build();
            pluginResiliencePipeline = retryPluginAuthorizationPipeline.Build();

            logger.Debug("Varasto service initialized");

        }

        /// <summary>
        /// Returns true without contacting the gateway when the token is still valid and nothing
        /// forces a login. Otherwise it registers when a registration service exists, logs in
        /// through tokenPipeline and updates the failure counter. After the first success it also
        /// notifies the mediator. The return value is whether the token is valid afterwards.
        /// </summary>
        public bool LoginUser(bool force = false)
        {
            var newCredentials = RefreshLoginDataFromIdentityProvider();
            // New credentials from the identity provider count as a forced login, so a credential
            // change triggers a fresh login even with a valid token.
            force |= newCredentials;

            if (!ValidateToken() || force)
            {
                // With no registration service, registration counts as succeeded.
                bool regOk = true;
                if(registrationService != null)
                {
                    // Blocks on the async Register call. ConfigureAwait(false) keeps the
                    // continuation off any captured context.
                    regOk = registrationService.Register(Credentials.Username, Credentials.Password, Credentials.RegistrationAdditionalInfo, instanceName).ConfigureAwait(false).GetAwaiter().GetResult();
                }
                // When registration fails, Token is left as it was, and the validity check below
                // alone decides the outcome.
                if (regOk)
                {
                    // Overwrites Token with whatever the pipeline ends with, which can be null
                    // after its retries.
                    Token = tokenPipeline.Execute(() => gatewayService.Login(Credentials.Username, Credentials.Password));
                    PrepareParameters();
                }

                var isTokenValid = ValidateToken();

                // Example: three failed logins in a row leave the counter at 3, and the next valid
                // one resets it to 0.
                if (!isTokenValid) numberOfConsecutiveFailedLoginTry++;
                else numberOfConsecutiveFailedLoginTry = 0;

                // Skipped on the first login, so the mediator is asked to refresh plugin
                // authorizations only when a later login yields a non-null token.
                if (loggedInAtLeastOnce && Token != null)
                {
                    varastoMediatorService.UpdatePluginAuthorizations(new UpdatePluginAuthorizationsRequest(instanceName));
                }

                // Pushes the cron schedule from Parameters, which may still hold the values of an
                // earlier token.
                if (loggedInAtLeastOnce && Token != null && Parameters != null)
                {
                    varastoMediatorService.UpdateCron(new UpdateCronRequest(Parameters, instanceName));
                }

                // Runs before loggedInAtLeastOnce is set, so failures before the first success
                // never change the schedule.
                HandleFailedAttempts();

                if(isTokenValid) loggedInAtLeastOnce = true;

                return isTokenValid;
            }

            return true;
        }

        /// <summary>
        /// Leaves Parameters untouched when the token or its Parameters string is empty, or when
        /// the JSON is not a flat string-to-string object. In that last case the error is only
        /// logged.
        /// </summary>
        private void PrepareParameters()
        {
            if(Token != null && !string.IsNullOrWhiteSpace(Token.Parameters))
            {
                try
                {
                    Parameters = JsonConvert.DeserializeObject<Dictionary<string, string>>(Token.Parameters);
                }
                catch(Exception e)
                {
                    logger.Error(e, "Błąd przy deserializacji parametrów");
                }
            }
        }

        /// <summary>
        /// Returns true if new data found (need to refereh login)
        /// </summary>
        /// <returns></returns>
        private bool RefreshLoginDataFromIdentityProvider()
        {
            // While credentials stay unchanged, they are re-fetched at most once per
            // CacheLoginDataTime. When the provider reports a change, the method returns before
            // moving the deadline, so later calls keep fetching until ChangedSinceLastTime is
            // false.
            if(DateTime.Now > NextLoginDataRefreshFromDB)
            {
                Credentials = identityProviderService.GetCredentials();
                if (Credentials.ChangedSinceLastTime)
                {
                    return true;
                }
                NextLoginDataRefreshFromDB = DateTime.Now + CacheLoginDataTime;
            }

            return false;
        }

        /// <summary>
        /// Thresholds are checked in rising order, and later matches overwrite earlier ones. A
        /// counter of 5 picks the first block, 9 the second, and 12 or more the third. A counter of
        /// 1 to 3 leaves both strings empty, so nothing is sent. The request carries
        /// instructionCron under Consts.AuthServer.CronInstruction.
        /// </summary>
        private void HandleFailedAttempts()
        {
            if (numberOfConsecutiveFailedLoginTry == 0 || !loggedInAtLeastOnce) return;

            string cron = string.Empty;
            string instructionCron = string.Empty;
            if (numberOfConsecutiveFailedLoginTry >= 4)
            {
                cron = "0 0 0/1 1/1 * ? *"; // every 1 hour
                instructionCron = "0 30 0/1 1/1 * ? 2099"; // effectively never started
            }
            
            if (numberOfConsecutiveFailedLoginTry >= 8)
            {
                cron = "0 0 0/2 1/1 * ? *"; // every 2 hours
                instructionCron = "0 30 0/1 1/1 * ? 2099"; // effectively never started
            }
            
            if (numberOfConsecutiveFailedLoginTry >= 12)
            {
                cron = "0 0 0/4 1/1 * ? *"; // every 4 hours
                instructionCron = "0 30 0/1 1/1 * ? 2099"; // effectively never started
            }

            // Both strings are always set together, so this is false only when the counter is
            // below 4.
            if (!string.IsNullOrWhiteSpace(cron) && !string.IsNullOrWhiteSpace(instructionCron))
            {
                var updateCronRequest = new UpdateCronRequest(new Dictionary<string, string>
                    {
                        { Consts.AuthServer.CronInstruction, instructionCron}
                    },
                    instanceName
                );
                varastoMediatorService.UpdateCron(updateCronRequest);
            }
        }

        /// <summary>
        /// Compares against local time via DateTime.Now. A token exactly at its ExpirationDate
        /// still counts as valid.
        /// </summary>
        private bool ValidateToken()
        {
            if (Token == null || string.IsNullOrWhiteSpace(Token.AccessToken) || DateTime.Now > Token.ExpirationDate) return false;
            return true;
        }

        /// <summary>
        /// Logs in only when the token is invalid. If Token is still null afterwards, it returns
        /// null without calling the gateway. A non-null token that is still invalid is sent anyway,
        /// and an UnauthorizedAccessException from the gateway triggers the pipeline's forced
        /// re-login.
        /// </summary>
        public async Task<IList<InstructionDTO>> GetInstructions()
        {
            if (!ValidateToken())
            {
                LoginUser(false);
            }

            if (Token != null)
            {
                return await getInstructionPipeline.ExecuteAsync(
                            async cancellationToken => await gatewayService.GetInstructions(Token).ConfigureAwait(false)
                        ).ConfigureAwait(false);
            }

            return null;
        }

        /// <summary>
        /// Same flow as GetInstructions, but returns false instead of null when no token can be
        /// obtained.
        /// </summary>
        public async Task<bool> ConfirmInstructions(ConfirmInstructionListDTO instructions)
        {
            if (!ValidateToken())
            {
                LoginUser(false);
            }

            if (Token != null)
            {
                return await confirmInstructionPipeline.ExecuteAsync(
                            async cancellationToken => await gatewayService.ConfirmInstructions(instructions, Token).ConfigureAwait(false)
                        ).ConfigureAwait(false);
            }

            return false;
        }

        public async Task<bool> SendLogsFiles(string compressFileFolder, string logFileName)
        {
            if (!ValidateToken())
            {
                LoginUser(false);
            }

            // Short-circuits: with no token the pipeline is not run and the result is false.
            return Token != null && await sendLogsPipeline.ExecuteAsync(
                            async cancellationToken => await gatewayService.SendLogsFiles(compressFileFolder, logFileName, Token).ConfigureAwait(false)
                        ).ConfigureAwait(false);

        }

        /// <summary>
        /// Does not log in first: it passes the current Token, which may be null, and an
        /// UnauthorizedAccessException from the gateway makes the pipeline log in. If anything
        /// escapes the pipeline, every requested plugin is reported as unauthorized, with no
        /// connection string and no cron.
        /// </summary>
        public async Task<PluginAuthorizationResponseDto> GetPluginAuthorizationData(IEnumerable<PluginAuthorizationRequestDto> plugins)
        {
            // The guard rejects a null sequence before anything else runs.
            Guard.That(plugins).IsNotNull();

            // An empty request returns a new response without calling the gateway.
            if(plugins.Any() == false) return new PluginAuthorizationResponseDto();

            try
            {
                return await pluginResiliencePipeline.ExecuteAsync(
                                    async cancellationToken =>
                                        await gatewayService.GetPluginAuthorizationAsync(plugins, Token).ConfigureAwait(false)
                                ).ConfigureAwait(false);
            }
            catch
            {
                // Example: request entries for plugins A and B yield two details, both with
                // IsAuthorized false.
                var convertedList = plugins.ToList().ConvertAll(p => new PluginAuthorizationResponseDetailsDto { PluginName = p.PluginName, IsAuthorized = false, ConnectionStringAllowed = false, CronExpression = null });
                return new PluginAuthorizationResponseDto { List = convertedList };
            }
        }

        /// <summary>
        /// Reads only the cached Parameters and never logs in. A missing dictionary, a missing key
        /// or a string that Quartz rejects all give Consts.VarastoCentral.DefaultCron.
        /// </summary>
        public string GetCronExpressionFromTokenParameters(string name)
        {
            if (Parameters == null)
            {
                logger.Warn("Brak tokena. Cron domyślny");
                return Consts.VarastoCentral.DefaultCron;
            }
            if (Parameters.ContainsKey(name))
            {
                if (!CronExpression.IsValidExpression(Parameters[name]))
                {
                    logger.Warn("Cron expression w tokenie jest niepoprawny. Cron domyślny");
                    return Consts.VarastoCentral.DefaultCron;
                }
                return Parameters[name];
            }
            else
            {
                logger.Warn("Brak crona w tokenie. Cron domyślny");
                return Consts.VarastoCentral.DefaultCron;
            }
        }

        /// <summary>
        /// Does not check or refresh the token first. An expired token is handled when the gateway
        /// throws UnauthorizedAccessException and the pipeline calls LoginUser(true). A null result
        /// after retries becomes a failed CentralResultDTO with a message, so callers never get
        /// null.
        /// </summary>
        public async Task<CentralResultDTO> SendHttpGetRequest(
            HostTarget hostTarget,
            string apiUri,
            IList<KeyValuePair<string, string>> parameters,
            IList<KeyValuePair<string, string>> headers,
            ResultType resultType)
        {
            var result = await gatewayResiliencePipeline.ExecuteAsync(
                            async cancellationToken => await gatewayService.SendHttpGetRequest(hostTarget, apiUri, parameters, Token, headers, resultType).ConfigureAwait(false)
                        ).ConfigureAwait(false);
            if (result == null)
            {
                return new CentralResultDTO(false, null, "Could not get any response");
            }
            return result;
        }

        /// <summary>
        /// Same pattern as SendHttpGetRequest, with a request body passed through to the gateway.
        /// </summary>
        public async Task<CentralResultDTO> SendHttpPostRequest(
            HostTarget hostTarget,
            string apiUri,
            IList<KeyValuePair<string, string>> parameters,
            string body,
            IList<KeyValuePair<string, string>> headers
            )
        {
            var result = await gatewayResiliencePipeline.ExecuteAsync(
                            async cancellationToken =>
                                await gatewayService.SendHttpPostRequest(
                                                        hostTarget,
                                                        apiUri,
                                                        parameters,
                                                        body,
                                                        Token,
                                                        headers)
                                                    .ConfigureAwait(false)
                        ).ConfigureAwait(false);

            if (result == null)
            {
                return new CentralResultDTO(false, null, "Could not get any response");
            }

            return result;

        }

        /// <summary>
        /// Same retry and null-to-failure handling as the other HTTP methods.
        /// </summary>
        public async Task<CentralResultDTO> SendHttpPatchRequest(
            HostTarget hostTarget,
            string apiUri,
            IList<KeyValuePair<string, string>> parameters,
            string body,
            IList<KeyValuePair<string, string>> headers
        )
        {
            var result = await gatewayResiliencePipeline.ExecuteAsync(
                            async cancellationToken => await gatewayService.SendHttpPatchRequest(hostTarget, apiUri, parameters, body, Token, headers).ConfigureAwait(false)

                        ).ConfigureAwait(false);

            if (result == null)
            {
                return new CentralResultDTO(false, null, "Could not get any response");
            }

            return result;
        }

        public async Task<CentralResultDTO> SendHttpPutRequest(
            HostTarget hostTarget,
            string apiUri,
            IList<KeyValuePair<string, string>> parameters,
            string body,
            IList<KeyValuePair<string, string>> headers
        )
        {
            var result = await gatewayResiliencePipeline.ExecuteAsync(
                            async cancellationToken => await gatewayService.SendHttpPutRequest(hostTarget, apiUri, parameters, body, Token, headers).ConfigureAwait(false)
                        ).ConfigureAwait(false);

            if (result == null)
            {
                return new CentralResultDTO(false, null, "Could not get any response");
            }

            return result;
        }

        public async Task<CentralResultDTO> SendHttpDeleteRequest(
            HostTarget hostTarget,
            string apiUri,
            IList<KeyValuePair<string, string>> parameters,
            IList<KeyValuePair<string, string>> headers
        )
        {
            var result = await gatewayResiliencePipeline.ExecuteAsync(
                            async cancellationToken => await gatewayService.SendHttpDeleteRequest(hostTarget, apiUri, parameters, Token, headers).ConfigureAwait(false)
                        ).ConfigureAwait(false);

            if (result == null)
            {
                return new CentralResultDTO(false, null, "Could not get any response");
            }

            return result;
        }

        /// <summary>
        /// Calls GetProductDataUpdateProduct on the gateway with the URI, parameters, Token and
        /// headers, inside the shared gateway pipeline.
        /// </summary>
        public async Task<CentralResultDTO> SendGetZipToCentral(
            string apiUri,
            IList<KeyValuePair<string, string>> parameters,
            string body,
            IList<KeyValuePair<string, string>> headers
        )
        {
            var result = await gatewayResiliencePipeline.ExecuteAsync(
                            async cancellationToken => await gatewayService.GetProductDataUpdateProduct(apiUri, parameters, Token, headers).ConfigureAwait(false)
                        ).ConfigureAwait(false);

            if (result == null)
            {
                return new CentralResultDTO(false, null, "Could not get any response");
            }

            return result;
        }

        /// <summary>
        /// Passes the DTO to the gateway as it is, and turns a null result into a failed
        /// CentralResultDTO as the other calls do.
        /// </summary>
        public async Task<CentralResultDTO> SendPostZipToCentral(
            string apiUri,
            IList<KeyValuePair<string, string>> parameters,
            PluginManagement.DTOs.SendPostDataDto dto,
            IList<KeyValuePair<string, string>> headers
        )
        {
            var result = await gatewayResiliencePipeline.ExecuteAsync(
                            async cancellationToken => await gatewayService.SendPostZipToCentral(apiUri, parameters, dto, Token, headers).ConfigureAwait(false)
                        ).ConfigureAwait(false);

            if (result == null)
            {
                return new CentralResultDTO(false, null, "Could not get any response");
            }

            return result;
        }

        /// <summary>
        /// Falls back to 30 when the parameter is missing or not an integer: "45" gives 45 and
        /// "abc" gives 30. It may log in through GetParameterFromToken.
        /// </summary>
        public int GetTimeoutFromTokenParameters(string name)
        {
            return int.TryParse(GetParameterFromToken(name), out var timeout) ? timeout : 30;
        }

        /// <summary>
        /// Same parsing as the timeout, with a fallback of 20000.
        /// </summary>
        public int GetNumberOfRecords(string name)
        {
            return int.TryParse(GetParameterFromToken(name), out var numberOfRecords) ? numberOfRecords : 20000;
        }

        /// <summary>
        /// Synchronous wrapper: it logs in if needed, serializes the whole list to JSON and blocks
        /// on the POST to WholesaleDataApiUri. Only the Success flag is returned, and the result's
        /// message is dropped.
        /// </summary>
        public bool SendWholesaleData(WholesaleAndClientAppDataDTOList data)
        {
            if (!ValidateToken())
            {
                LoginUser(false);
            }

            var result = SendHttpPostRequest(HostTarget.Central, WholesaleDataApiUri, null, JsonConvert.SerializeObject(data), null).GetAwaiter().GetResult();
            return result.Success;
        }

        /// <summary>
        /// Follows the GetInstructions flow but sends through confirmInstructionPipeline, so a
        /// false result is retried up to 3 times as a confirmation is.
        /// </summary>
        public async Task<bool> ReportState(PluginLogDto pluginHistory)
        {
            if (!ValidateToken())
            {
                LoginUser(false);
            }

            if (Token != null)
            {
                return await confirmInstructionPipeline.ExecuteAsync(
                            async cancellationToken => await gatewayService.ReportState(pluginHistory, Token).ConfigureAwait(false)
                        ).ConfigureAwait(false);
            }

            return false;
        }

        /// <summary>
        /// Forces a login only when Token is null, not when it has expired. Returns null when there
        /// are no parameters or the key is absent, logging a warning in each case.
        /// </summary>
        public string GetParameterFromToken(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                // Whitespace-only names are rejected with ArgumentNullException as well as null or
                // empty ones.
                throw new ArgumentNullException(nameof(name));
            }

            if (Token == null)
            {
                logger.Warn("Brak tokena! Nastąpi próba zalogowania użytkownika...");
                LoginUser(true);
            }

            if (Parameters == null)
            {
                logger.Warn("Brak parametrów w parametrach {Name}", name);
                return null;
            }

            if (!Parameters.ContainsKey(name))
            {
                logger.Warn("Brak parametru {Name}" , name);
                return null;
            }
            
            return Parameters[name];
        }

        /// <summary>
        /// Same lookup as the string overload, but returns default(T) instead of null. The stored
        /// string is converted through the ChangeType&lt;T&gt; extension, and this method catches
        /// none of its failures.
        /// </summary>
        public T GetParameterFromToken<T>(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentNullException(nameof(name));
            }

            if (Token == null)
            {
                logger.Warn("Brak tokena! Nastąpi próba zalogowania użytkownika...");
                LoginUser(true);
            }

            if (Parameters == null)
            {
                logger.Warn("Brak parametrów (w tym {Name})" , name);
                return default(T);
            }

            if (!Parameters.ContainsKey(name))
            {
                logger.Warn("Brak parametru {Name}" , name);
                return default(T);
            }
            return Parameters[name].ChangeType<T>();
        }
    }
}
