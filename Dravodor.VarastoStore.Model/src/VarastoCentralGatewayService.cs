/*
 * Wraps all traffic with a central server, either by delegating to IOAuthService (login,
 * instructions, logs, plugin authorization, plugin state) or by building RestSharp requests for
 * GET, POST, PATCH, PUT, DELETE and zip uploads. The base address comes from HostTarget: the
 * configured API URL, the OAuth service's URL, or the scheme and authority of the given URI. One
 * parameter list serves three purposes: it fills {placeholders} in the path, it is sent as request
 * parameters, and its Connector_RequestTimeout entry sets a timeout in seconds.
 * UnauthorizedAccessException is always rethrown so the caller can log in again and retry. Other
 * failures are logged and returned as null, false or a failed CentralResultDTO.
 */
using Dravodor.VarastoStore.Model.Infrastructure;
using Dravodor.VarastoStore.Model.OAuth;
using Dravodor.VarastoStore.PluginInterface;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using RestSharp;
using System.Net;
using NLog;

namespace Dravodor.VarastoStore.Model
{
    /// <summary>
    /// Callers must tell apart three failure shapes: a null result (unexpected HTTP status), a
    /// CentralResultDTO with success false (missing token, 403, a GET 404 or a caught exception),
    /// and a thrown UnauthorizedAccessException (401).
    /// </summary>
    public class VarastoCentralGatewayService : IVarastoCentralGatewayService, IAutoServiceRegister
    {
        /// <summary>
        /// This parameter key is never sent as a request parameter. GetQueryParameters filters it
        /// out with a case-insensitive match, and GetTimeout reads its value as whole seconds.
        /// </summary>
        public const string TimeoutConstString = "Connector_RequestTimeout";

        private readonly ILogger logger;
        private readonly IVarastoConfigManager varastoConfigManager;
        private readonly IOAuthService oAuthService;
        private readonly IHttpClientFactory httpClientFactory;

        #region Properties
        /// <summary>
        /// This value and baseUrl are read only once, in Initialize, so a configuration change
        /// after construction has no effect on an existing instance.
        /// </summary>
        private bool isProduction { get; set; }

        private string baseUrl { get; set; }

        public event EventHandler UnauthorizedResponse;
        #endregion

        public VarastoCentralGatewayService(ILogger logger, IVarastoConfigManager varastoConfigManager, IOAuthService oAuthService, IHttpClientFactory httpClientFactory)
        {
            this.logger = logger;
            this.varastoConfigManager = varastoConfigManager;
            this.oAuthService = oAuthService;
            this.httpClientFactory = httpClientFactory;

            // Initialize reads ConnectorSettings, so the config manager must already hold its
            // connector settings when the constructor runs.
            Initialize();
        }

        private void Initialize()
        {
            isProduction = varastoConfigManager.ConnectorSettings.IsProduction;
            baseUrl = varastoConfigManager.ConnectorSettings.ApiUrl;
            
            // ServicePointManager is static, so this setting applies to the whole process, not
            // only to this service's requests.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            if (!isProduction)
            {
                // The handler is appended with += each time an instance is constructed outside
                // production, and it accepts a certificate only when sslPolicyErrors is None.
                ServicePointManager.ServerCertificateValidationCallback += (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
            }
        }

        #region Public functions
        /// <summary>
        /// Both failure paths return null, so callers must null-check the token before they pass it
        /// to any request method.
        /// </summary>
        public OAuthTokenResult Login(string username, string password)
        {
            try
            {
                return oAuthService.Login(username, password);
            }
            catch (InvalidOperationException)
            {
                // InvalidOperationException is turned into null without being logged, while every
                // other exception is logged first.
                return null;
            }
            catch (Exception err)
            {
                logger.Error(err, "Error during login to oAuth");
                return null;
            }
        }


        /// <summary>
        /// A null result means a non-authorization failure. It is not an empty instruction list.
        /// </summary>
        public async Task<IList<InstructionDTO>> GetInstructions(OAuthTokenResult token)
        {
            try
            {
                return await oAuthService.GetInstructions(token)
                    .ConfigureAwait(false);
            }
            catch (UnauthorizedAccessException)
            {
                logger.Warn("Token wygasł. Nastąpi próba pobrania nowego tokena");
                // The bare throw keeps the original stack trace, so the caller can catch the 401
                // case, get a new token and call again.
                throw;
            }
            catch (Exception err)
            {
                logger.Error(err, "Nie udało się pobrać instrukcji");
                // Every other exception is swallowed here, so the caller sees only null and the
                // details are in the log.
                return null;
            }
        }

        /// <summary>
        /// Returns whatever UpdateInstructionStatus reports, false when it throws anything except
        /// UnauthorizedAccessException, and it rethrows that one.
        /// </summary>
        public async Task<bool> ConfirmInstructions(ConfirmInstructionListDTO instructions, OAuthTokenResult token)
        {
            try
            {
                return await oAuthService.UpdateInstructionStatus(instructions, token)
                    .ConfigureAwait(false);
            }
            catch (UnauthorizedAccessException)
            {
                throw;
            }
            catch (Exception err)
            {
                logger.Error(err, "Nie udało się zaktualizaować statusu instrukcji");
                return false;
            }
        }

        /// <summary>
        /// Passes the folder and file name through unchanged; any exception other than
        /// UnauthorizedAccessException becomes false after being logged.
        /// </summary>
        public async Task<bool> SendLogsFiles(string compressFileFolder, string logFileName, OAuthTokenResult token)
        {
            try
            {
                return await oAuthService.SendLogsFiles(compressFileFolder, logFileName, token)
                    .ConfigureAwait(false);
            }
            catch (UnauthorizedAccessException)
            {
                throw;
            }
            catch (Exception err)
            {
                logger.Error(err, "SendLogsFiles - Nie udało się wysłać logów do centrali");
                return false;
            }
        }

        /// <summary>
        /// Unlike the other delegating methods, this one never turns a failure into a return value:
        /// every exception is logged by the general catch, or, for UnauthorizedAccessException,
        /// passed straight up, and then rethrown.
        /// </summary>
        public async Task<PluginAuthorizationResponseDto> GetPluginAuthorizationAsync(IEnumerable<PluginAuthorizationRequestDto> plugins, OAuthTokenResult token)
        {
            try
            {
                if (token == null || token.AccessToken == null)
                {
                    // This ArgumentException is caught by the general catch below, so it is logged
                    // once and then rethrown to the caller.
                    throw new ArgumentException("Brak tokena!");
                }

                return await oAuthService.GetPluginAuthorizationAsync(plugins, token)
                    .ConfigureAwait(false);
            }
            catch (UnauthorizedAccessException)
            {
                throw;
            }
            catch (Exception err)
            {
                logger.Error(err, "Nie udało się pobrać danych autoryzacyjnych pluginów");
                throw;
            }
        }

        /// <summary>
        /// resultType picks the payload on success: String returns response.Content, and any other
        /// value returns response.RawBytes, for example for file downloads.
        /// </summary>
        public async Task<CentralResultDTO> SendHttpGetRequest(HostTarget hostTarget, string apiUri, IList<KeyValuePair<string, string>> parameters, OAuthTokenResult token, IList<KeyValuePair<string, string>> headers, ResultType resultType)
        {
            try
            {
                // The missing-token check comes before any HTTP client is created, so no request
                // is attempted without a bearer token.
                if (token == null || token.AccessToken == null)
                {
                    return new CentralResultDTO(false, null, "Brak tokena!");
                }

                // The timeout is applied twice, on HttpClient.Timeout and on request.Timeout; a
                // null result leaves both at their defaults.
                var timeout = GetTimeout(parameters);

                // Each call gets a fresh named client and disposes it when the request finishes.
                // Nothing is kept between calls.
                using (var httpClient = httpClientFactory.CreateClient("default"))
                {
                    if (timeout.HasValue)
                    {
                        logger.Debug($"HttpClient: setting timeout to {timeout.Value.TotalSeconds}");
                        // This must be set before the client sends anything, because HttpClient
                        // rejects Timeout changes after its first request. A zero or negative
                        // value throws ArgumentOutOfRangeException here, and that ends up as a
                        // failed result in the general catch.
                        httpClient.Timeout = timeout.Value;
                    }

                    // RestClient wraps the factory client, so requests go through that client's
                    // handlers and timeout.
                    using (var client = new RestSharp.RestClient(httpClient))
                {
                    string apiResource = GetApiResource(apiUri, parameters);
                    // If apiResource starts with "/", Uri resolution replaces any path on the base
                    // URL. Example: apiUri "/api/items/{id}" with parameter id=42 gives
                    // "/api/items/42" appended to the base authority.
                    Uri targetUri = new Uri(new Uri(GetBaseUrl(hostTarget, apiUri)), apiResource);
                    // Preparing request
                    var request = new RestSharp.RestRequest(targetUri, Method.Get);

                    logger.Debug("GET to {Uri} ({HostTarget})", targetUri, hostTarget);
                    // The boolean returned by ApplyCustomHeaders is ignored for GET, because a GET
                    // sends no body.
                    request.ApplyCustomHeaders(headers);
                    request.AddHeader("Authorization", $"Bearer {token.AccessToken}");
                    // GetTimeout is called again rather than reusing the timeout variable; both
                    // calls give the same value for the same list.
                    request.Timeout = GetTimeout(parameters);

                    if (parameters != null)
                    {
                        // Placeholder values are sent too: id=42 from the example above also goes
                        // out as a GET query parameter, since only the timeout key is filtered
                        // out.
                        foreach (var p in GetQueryParameters(parameters))
                        {
                            request.AddParameter(p.Key, p.Value);
                        }
                    }
                    // No cancellation token is passed, so only the configured timeouts can end a
                    // hung request.
                    var response = await client.ExecuteAsync(request, CancellationToken.None).ConfigureAwait(false);

                    // Each status maps to a different result shape, so adding a status case
                    // changes what callers receive.
                    switch (response.StatusCode)
                    {
                        case System.Net.HttpStatusCode.OK:
                            object res = null;
                            // Any ResultType other than String falls through to the byte branch.
                            if (resultType == ResultType.String)
                            {
                                res = response.Content;
                            }
                            else
                            {
                                res = response.RawBytes;
                            }
                            // Result
                            return new CentralResultDTO(true, res, null);
                        // 404 is a handled failure only for GET. The other verbs send 404 to their
                        // default branch and return null.
                        case System.Net.HttpStatusCode.NotFound:
                            // Resource not found
                            logger.Warn("Brak resource {ApiResource}", apiResource);
                            return new CentralResultDTO(false, null, $"Brak resource {apiResource}");
                        case System.Net.HttpStatusCode.Unauthorized:
                            // Unauthorized
                            logger.Warn($"Token wygasł, ale spróbujemy się zalogować ponownie");
                            // The throw leaves both using blocks, so the clients are still
                            // disposed before the outer catch rethrows.
                            throw new UnauthorizedAccessException();
                        case System.Net.HttpStatusCode.Forbidden:
                            // Forbidden
                            logger.Error("Brak dostępu do metody GET '{ApiResource}' dla aplikacji VarastoStore!", apiResource);
                            return new CentralResultDTO(false, null, "Brak dostępu dla aplikacji");
                        default:
                            #region default
                            
                            // RestSharp reports transport failures and timeouts in the response by
                            // default rather than throwing, so those cases usually end up in this
                            // branch too.
                            logger.Error("SendHttpGetRequest {HostTarget} - nie udało się wykonać zapytania. Błąd REST: {Blad}", hostTarget, response.GetDetailedErrorMessage());
                            
                            #endregion

                            return null;
                    }
                }
            }
            }
            catch (UnauthorizedAccessException)
            {
                throw;
            }
            catch (Exception err)
            {
                logger.Error(err, "Błąd w komunikacji z centralą (GET)");
                // Exceptions from URI building, client setup or the timeout setter arrive here and
                // become a failed result that carries the exception message.
                return new CentralResultDTO(false, null, err.Message);
            }
        }


        /// <summary>
        /// Returns null when there is no parameter list, no matching key, or a value that is not an
        /// integer. Example: "30" gives 30 seconds, while "1.5" and "abc" give null.
        /// </summary>
        private TimeSpan? GetTimeout(IList<KeyValuePair<string, string>> parameters)
        {
            if (parameters == null)
            {
                return null;
            }

            // When no key matches, FirstOrDefault on KeyValuePair returns a default pair whose
            // Value is null, and int.TryParse(null) returns false. Only the first matching entry
            // counts.
            var timeoutParameter = parameters.FirstOrDefault(p => p.Key.Equals(TimeoutConstString, StringComparison.OrdinalIgnoreCase));
            if (int.TryParse(timeoutParameter.Value, out var timeoutInSec))
            {
                // Zero or negative seconds are still returned, and the HttpClient.Timeout setter
                // then rejects them.
                return TimeSpan.FromSeconds(timeoutInSec);
            }
            return null;
        }

        /// <summary>
        /// Returns a lazy filter over the caller's list, so it is re-evaluated each time it is
        /// enumerated.
        /// </summary>
        private IEnumerable<KeyValuePair<string, string>> GetQueryParameters(IList<KeyValuePair<string, string>> parameters)
        {
            if (parameters == null || !parameters.Any())
            {
                // An empty list rather than null lets callers enumerate the result without a null
                // check, as SendPostZipToCentral does.
                return new List<KeyValuePair<string, string>>();
            }

            // Only the timeout key is removed. Keys used as path placeholders stay in the result.
            return parameters.Where(p => !p.Key.Equals(TimeoutConstString, StringComparison.OrdinalIgnoreCase));
        }


        /// <summary>
        /// The body is sent as JSON unless ApplyCustomHeaders reports plain-text content, in which
        /// case it goes as raw text.
        /// </summary>
        public async Task<CentralResultDTO> SendHttpPostRequest(HostTarget hostTarget, string apiUri, IList<KeyValuePair<string, string>> parameters, string body, OAuthTokenResult token, IList<KeyValuePair<string, string>> headers)
        {
            try
            {
                if (token == null || token.AccessToken == null)
                {
                    return new CentralResultDTO(false, null, "Brak tokena!");
                }

                var timeout = GetTimeout(parameters);
               

                using (var httpClient = httpClientFactory.CreateClient("default"))
                {
                    if (timeout.HasValue)
                    {
                        logger.Debug($"HttpClient: setting timeout to {timeout.Value.TotalSeconds}");
                        httpClient.Timeout = timeout.Value;
                    }
                    using (var client = new RestSharp.RestClient(httpClient))
                    {
                        string apiResource = GetApiResource(apiUri, parameters);
                        // Preparing request
                        var request = new RestRequest(new Uri(new Uri(GetBaseUrl(hostTarget, apiUri)), apiResource), Method.Post);

                        // The log shows the unresolved apiUri template, not the final target URI
                        // that the GET variant logs.
                        logger.Debug("POST to {ApiUri} ({HostTarget})", apiUri, hostTarget);
                        // The returned flag decides the body encoding below, so headers must be
                        // applied before the body is added.
                        var contentIsPlainText = request.ApplyCustomHeaders(headers);
                        request.AddHeader("Authorization", $"Bearer {token.AccessToken}");

                        // Uses the same timeout value that was already applied to the HttpClient
                        // above.
                        request.Timeout = GetTimeout(parameters);

                        if (parameters != null)
                        {
                            foreach (var p in GetQueryParameters(parameters))
                            {
                                request.AddParameter(p.Key, p.Value);
                            }
                        }

                        // AddJsonBody with a string argument sends it as-is without serializing it
                        // again, so body must already be JSON text.
                        if (!contentIsPlainText)
                        {
                            //defaultowo używamy Newtonsoft.Json.JsonConvert.SerializeObject(obj)
                            //tutaj używamy robimy parsowanie ręczne
                            request.AddJsonBody(body);
                        }
                        else
                        {
                            // Sends body as raw text through a request-body parameter, outside the
                            // JSON path.
                            request.AddParameter("text/plain", body, ParameterType.RequestBody);
                        }

                        var response = await client.ExecuteAsync(request, CancellationToken.None).ConfigureAwait(false);

                        switch (response.StatusCode)
                        {
                        case System.Net.HttpStatusCode.OK:
                        // Unlike PATCH, PUT and DELETE, POST also treats 201 Created as success.
                        case System.Net.HttpStatusCode.Created:
                        case System.Net.HttpStatusCode.Accepted:
                        case System.Net.HttpStatusCode.NoContent:    // Result
                            return new CentralResultDTO(true, response.Content, null);
                        // A 401 is turned into an exception, not a result, so that it passes
                        // through the general catch via the rethrow below.
                        case System.Net.HttpStatusCode.Unauthorized:
                            // Unauthorized
                            logger.Warn("Token wygasł, ale spróbujemy się zalogować ponownie");
                            throw new UnauthorizedAccessException();
                        case System.Net.HttpStatusCode.Forbidden:
                            // Forbidden
                            logger.Error("Brak dostępu do metody POST '{ApiResource}' dla aplikacji VarastoStore!", apiResource);
                            return new CentralResultDTO(false, null, "Brak dostępu dla aplikacji");
                        default:
                            #region default

                            logger.Error("SendHttpPostRequest {HostTarget} - nie udało się wykonać zapytania do centrali. Błąd REST: {Blad}", hostTarget, response.GetDetailedErrorMessage());
                            
                            #endregion

                            // Any status not listed above, including 404, yields null rather than
                            // a failed result.
                            return null;
                    }
                }
            }
        }
            catch (UnauthorizedAccessException)
            {
                throw;
            }
            catch (Exception err)
            {
                logger.Error(err, "Błąd w komunikacji z centralą (POST)");
                return new CentralResultDTO(false, null, err.Message);
            }
        }

        /// <summary>
        /// Same flow as SendHttpPostRequest apart from the HTTP method and the set of success
        /// codes.
        /// </summary>
        public async Task<CentralResultDTO> SendHttpPatchRequest(HostTarget hostTarget, string apiUri, IList<KeyValuePair<string, string>> parameters, string body, OAuthTokenResult token, IList<KeyValuePair<string, string>> headers)
        {
            try
            {
                if (token == null || token.AccessToken == null)
                {
                    return new CentralResultDTO(false, null, "Brak tokena!");
                }

                var timeout = GetTimeout(parameters);                

                using (var httpClient = httpClientFactory.CreateClient("default"))
                {
                    if (timeout.HasValue)
                    {
                        logger.Debug($"HttpClient: setting timeout to {timeout.Value.TotalSeconds}");
                        httpClient.Timeout = timeout.Value;
                    }
                    using (var client = new RestSharp.RestClient(httpClient))
                    {
                        string apiResource = GetApiResource(apiUri, parameters);
                        // Preparing request
                        var request = new RestRequest(new Uri(new Uri(GetBaseUrl(hostTarget, apiUri)), apiResource), Method.Patch);

                        logger.Debug("PATCH to {ApiUri} ({HostTarget})", apiUri, hostTarget);
                        var contentIsPlainText = request.ApplyCustomHeaders(headers);
                        request.AddHeader("Authorization", $"Bearer {token.AccessToken}");

                        request.Timeout = GetTimeout(parameters);

                        if (parameters != null)
                        {
                            foreach (var p in GetQueryParameters(parameters))
                            {
                                request.AddParameter(p.Key, p.Value);
                            }
                        }

                        if (!contentIsPlainText)
                        {
                            //defaultowo używamy Newtonsoft.Json.JsonConvert.SerializeObject(obj)
                            //tutaj używamy robimy parsowanie ręczne
                            request.AddJsonBody(body);
                        }
                        else
                        {
                            request.AddParameter("text/plain", body, ParameterType.RequestBody);
                        }

                        var response = await client.ExecuteAsync(request, CancellationToken.None).ConfigureAwait(false);

                        switch (response.StatusCode)
                        {
                        // 201 Created is not listed here, so it reaches the default branch and
                        // yields null.
                        case System.Net.HttpStatusCode.OK:
                        case System.Net.HttpStatusCode.Accepted:
                        case System.Net.HttpStatusCode.NoContent:    // Result
                            return new CentralResultDTO(true, response.Content, null);
                        case System.Net.HttpStatusCode.Unauthorized:
                            // Unauthorized
                            logger.Warn("Token wygasł, ale spróbujemy się zalogować ponownie");
                            throw new UnauthorizedAccessException();
                        case System.Net.HttpStatusCode.Forbidden:
                            // Forbidden
                            logger.Error("Brak dostępu do metody PATCH '{ApiResource}' dla aplikacji VarastoStore!", apiResource);
                            return new CentralResultDTO(false, null, "Brak dostępu dla aplikacji");
                        default:
                            #region default

                            logger.Error("SendHttpPatchRequest {HostTarget} - nie udało się wykonać zapytania do centrali. Błąd REST: {Blad}", hostTarget, response.GetDetailedErrorMessage());
                            
                            #endregion

                            // Returns null for unlisted statuses, leaving the caller to treat it
                            // as a failure without a message.
                            return null;
                    }
                }
            }
        }
            catch (UnauthorizedAccessException)
            {
                throw;
            }
            catch (Exception err)
            {
                logger.Error(err, "Błąd w komunikacji z centralą (PATCH)");
                return new CentralResultDTO(false, null, err.Message);
            }
            
        }

        /// <summary>
        /// Same flow as SendHttpPostRequest apart from the method and the missing 201 case; the
        /// resolved URI is built into targetUri first.
        /// </summary>
        public async Task<CentralResultDTO> SendHttpPutRequest(HostTarget hostTarget, string apiUri, IList<KeyValuePair<string, string>> parameters, string body, OAuthTokenResult token, IList<KeyValuePair<string, string>> headers)
        {
            try
            {
                if (token == null || token.AccessToken == null)
                {
                    return new CentralResultDTO(false, null, "Brak tokena!");
                }

                var timeout = GetTimeout(parameters);


                using (var httpClient = httpClientFactory.CreateClient("default"))
                {
                    if (timeout.HasValue)
                    {
                        logger.Debug($"HttpClient: setting timeout to {timeout.Value.TotalSeconds}");
                        httpClient.Timeout = timeout.Value;
                    }
                    using (var client = new RestSharp.RestClient(httpClient))
                    {
                        string apiResource = GetApiResource(apiUri, parameters);
                        // For HostTarget.Other, GetBaseUrl parses apiUri as absolute, and a
                        // relative apiUri throws UriFormatException, which becomes a failed
                        // result.
                        Uri targetUri = new Uri(new Uri(GetBaseUrl(hostTarget, apiUri)), apiResource);
                        // Preparing request
                        var request = new RestSharp.RestRequest(targetUri, Method.Put);

                        logger.Debug("PUT to {ApiUri} ({HostTarget})", apiUri, hostTarget);
                        var contentIsPlainText = request.ApplyCustomHeaders(headers);
                        request.AddHeader("Authorization", $"Bearer {token.AccessToken}");

                        // A null timeout leaves the request at its default timeout.
                        request.Timeout = GetTimeout(parameters);

                        if (parameters != null)
                        {
                            foreach (var p in GetQueryParameters(parameters))
                            {
                                request.AddParameter(p.Key, p.Value);
                            }
                        }

                        if (!contentIsPlainText)
                        {
                            //defaultowo używamy Newtonsoft.Json.JsonConvert.SerializeObject(obj)
                            //tutaj używamy robimy parsowanie ręczne
                            request.AddJsonBody(body);
                        }
                        else
                        {
                            request.AddParameter("text/plain", body, ParameterType.RequestBody);
                        }

                        var response = await client.ExecuteAsync(request, CancellationToken.None).ConfigureAwait(false);

                        switch (response.StatusCode)
                        {
                        case System.Net.HttpStatusCode.OK:
                        case System.Net.HttpStatusCode.Accepted:
                        case System.Net.HttpStatusCode.NoContent:    // Result
                            return new CentralResultDTO(true, response.Content, null);
                        case System.Net.HttpStatusCode.Unauthorized:
                            // Unauthorized
                            logger.Warn("Token wygasł, ale spróbujemy się zalogować ponownie");
                            throw new UnauthorizedAccessException();
                        case System.Net.HttpStatusCode.Forbidden:
                            // Forbidden
                            logger.Error("Brak dostępu do metody PUT '{ApiResource}' dla aplikacji VarastoStore!", apiResource);
                            return new CentralResultDTO(false, null, "Brak dostępu dla aplikacji");
                        default:
                            #region default

                            logger.Error("SendHttpPutRequest {HostTarget} - nie udało się wykonać zapytania do centrali. Błąd REST: {Blad}", hostTarget, response.GetDetailedErrorMessage());
                            
                            #endregion

                            return null;
                    }
                }
            }
        }
            catch (UnauthorizedAccessException)
            {
                throw;
            }
            catch (Exception err)
            {
                logger.Error(err, "Błąd w komunikacji z centralą (PUT)");
                return new CentralResultDTO(false, null, err.Message);
            }
        }

        /// <summary>
        /// DELETE sends no body, so the ApplyCustomHeaders result is ignored, as it is for GET.
        /// </summary>
        public async Task<CentralResultDTO> SendHttpDeleteRequest(HostTarget hostTarget, string apiUri, IList<KeyValuePair<string, string>> parameters, OAuthTokenResult token, IList<KeyValuePair<string, string>> headers)
        {
            try
            {
                if (token == null || token.AccessToken == null)
                {
                    return new CentralResultDTO(false, null, "Brak tokena!");
                }

                var timeout = GetTimeout(parameters);
                

                using (var httpClient = httpClientFactory.CreateClient("default"))
                {
                    if (timeout.HasValue)
                    {
                        logger.Debug($"HttpClient: setting timeout to {timeout.Value.TotalSeconds}");
                        httpClient.Timeout = timeout.Value;
                    }
                    using (var client = new RestSharp.RestClient(httpClient))
                    {
                        string apiResource = GetApiResource(apiUri, parameters);
                        // Preparing request
                        var request = new RestRequest(new Uri(new Uri(GetBaseUrl(hostTarget, apiUri)), apiResource), Method.Delete);

                        logger.Debug("DELETE to {ApiUri} ({HostTarget})", apiUri, hostTarget);

                        // Custom headers go on before Authorization, in the same order as the
                        // other verbs.
                        request.ApplyCustomHeaders(headers);
                        request.AddHeader("Authorization", $"Bearer {token.AccessToken}");
                        request.Timeout = GetTimeout(parameters);

                        if (parameters != null)
                        {
                            // Every non-timeout parameter is sent with the request, including
                            // those already substituted into the path.
                            foreach (var p in GetQueryParameters(parameters))
                            {
                                request.AddParameter(p.Key, p.Value);
                            }
                        }

                        var response = await client.ExecuteAsync(request, CancellationToken.None).ConfigureAwait(false);

                        switch (response.StatusCode)
                        {
                        case System.Net.HttpStatusCode.OK:
                        case System.Net.HttpStatusCode.Accepted:
                        case System.Net.HttpStatusCode.NoContent:    // Result
                            return new CentralResultDTO(true, response.Content, null);
                        case System.Net.HttpStatusCode.Unauthorized:
                            // Unauthorized
                            logger.Warn("Token wygasł, ale spróbujemy się zalogować ponownie");
                            throw new UnauthorizedAccessException();
                        case System.Net.HttpStatusCode.Forbidden:
                            // Forbidden
                            logger.Error("Brak dostępu do metody DELETE '{ApiResource}' dla aplikacji VarastoStore!", apiResource);
                                return new CentralResultDTO(false, null, "Brak dostępu dla aplikacji");
                        default:
                            #region default
                            
                            logger.Error("SendHttpDeleteRequest {HostTarget} - nie udało się wykonać zapytania do centrali. Błąd REST: {Blad}", hostTarget, response.GetDetailedErrorMessage());
                            
                            #endregion

                            // Unlisted statuses, including 404 and 201, give null.
                            return null;
                    }
                }
            }
        }
            catch (UnauthorizedAccessException)
            {
                throw;
            }
            catch (Exception err)
            {
                logger.Error(err, "Błąd w komunikacji z centralą (DELETE)");
                return new CentralResultDTO(false, null, err.Message);
            }
        }

        #endregion

        #region Private functions

        /// <summary>
        /// Funckja zwraca resource na podstawie parametrów.
        /// </summary>
        /// <param name="apiUri">uri zasobu</param>
        /// <param name="parameters">parametry</param>
        /// <returns></returns>
        private string GetApiResource(string apiUri, IList<KeyValuePair<string, string>> parameters)
        {
            // Mono takes "/api/..." for an absolute file URI under RelativeOrAbsolute; a leading slash is a relative path.
            Uri uri = new Uri(apiUri, apiUri.StartsWith("/") ? UriKind.Relative : UriKind.RelativeOrAbsolute);
            // With no parameters there is nothing to substitute, so only the scheme and authority
            // are stripped from an absolute URI.
            if (parameters == null || !parameters.Any())
            {
                // Uri.Authority includes a non-default port, so an absolute URI with host and port
                // 8443 has both removed, leaving the path and any query string.
                return uri.IsAbsoluteUri == false ? apiUri : apiUri.Substring((uri.Scheme + "://" + uri.Authority).Length);
            }

            string apiResource = null;
            if (uri.IsAbsoluteUri)
            {
                // Same stripping as above, done before substitution so that placeholders are
                // replaced in the path alone.
                apiResource = apiUri.Substring((uri.Scheme + "://" + uri.Authority).Length);
            }
            else
            {
                apiResource = apiUri;
            }

            // Each key is tried as a placeholder. Example: "/orders/{orderId}/lines/{lineId}" with
            // orderId=5 and lineId=9 gives "/orders/5/lines/9". Keys with no matching placeholder
            // are skipped here.
            foreach (var p in parameters)
            {
                string placeholder = ("{" + p.Key + "}");

                if (apiResource.Contains(placeholder))
                {
                    // Replace changes every occurrence and inserts the value without URL escaping,
                    // so values must already be valid inside a path.
                    apiResource = apiResource.Replace(placeholder, p.Value);
                }
            }
            // Any placeholder without a matching parameter stays in the string, braces included.
            return apiResource;
        }

        /// <summary>
        /// Supplies the base that the resource from GetApiResource is resolved against.
        /// </summary>
        private string GetBaseUrl(HostTarget hostTarget, string apiUri)
        {
            switch (hostTarget)
            {
                case HostTarget.Central:
                    // The value captured from ConnectorSettings.ApiUrl at construction time.
                    return baseUrl;
                case HostTarget.AuthServer:
                    // Calls the OAuth service each time, so its URL is not cached here.
                    return oAuthService.GetBaseUrl();
                case HostTarget.Other:
                    // Requires an absolute apiUri. A relative one throws UriFormatException, which
                    // the calling method turns into a failed result.
                    var uri = new Uri(apiUri, UriKind.Absolute);
                    return uri.Scheme + "://" + uri.Authority;
                default:
                    // A null base makes new Uri(null) throw ArgumentNullException in the caller,
                    // which is caught and returned as a failed result.
                    return null;
            }
        }
        #endregion

        public async Task<CentralResultDTO> GetProductDataUpdateProduct(string apiUri, IList<KeyValuePair<string, string>> parameters, OAuthTokenResult token, IList<KeyValuePair<string, string>> headers)
        {
            throw new NotImplementedException("Method removed. Use SendHttpGetRequest with RestultType.ByteArray");

        }

        /// <summary>
        /// Uploads one zip package as multipart form data, always to the Central host. The
        /// ImportId, PackageNumber and TotalPackages fields let the receiver put a multi-part
        /// import back together.
        /// </summary>
        public async Task<CentralResultDTO> SendPostZipToCentral(string apiUri, IList<KeyValuePair<string, string>> parameters, PluginManagement.DTOs.SendPostDataDto dto, OAuthTokenResult token, IList<KeyValuePair<string, string>> headers)
        {
            try
            {
                if (token == null || token.AccessToken == null)
                {
                    return new CentralResultDTO(false, null, "Brak tokena!");
                }

                // Only the request-level timeout is set here; the HttpClient keeps the factory's
                // default timeout.
                using (var client = new RestSharp.RestClient(httpClientFactory.CreateClient("default")))
                {
                    string apiResource = GetApiResource(apiUri, parameters);
                    // Unlike the generic verbs, the host is fixed to Central and does not depend
                    // on a HostTarget argument.
                    var request = new RestRequest(new Uri(new Uri(GetBaseUrl(HostTarget.Central, apiUri)), apiResource), Method.Post);
                    // Not ApplyCustomHeaders: its default JSON content type would replace the multipart one.
                    if (headers != null) foreach (var h in headers) request.AddHeader(h.Key, h.Value);
                    request.AddHeader("Authorization", $"Bearer {token.AccessToken}");
                    // A null parameter list is allowed: GetTimeout returns null and
                    // GetQueryParameters returns an empty list.
                    request.Timeout = GetTimeout(parameters);
                    // AddQueryParameter forces these into the URL, so they cannot mix with the
                    // multipart form fields below.
                    foreach (var p in GetQueryParameters(parameters))
                    {
                        request.AddQueryParameter(p.Key, p.Value);
                    }
                    // The field names come from nameof on the DTO properties, so renaming a
                    // property also renames the form field that is sent. A null dto throws here
                    // and becomes a failed result.
                    request.AddParameter(nameof(dto.ImportId), dto.ImportId.ToString());
                    request.AddParameter(nameof(dto.PackageNumber), dto.PackageNumber);
                    request.AddParameter(nameof(dto.TotalPackages), dto.TotalPackages);
                    // The file is read from dto.FileToSendFullPath under the form field name
                    // "files" with an application/zip content type.
                    request.AddFile("files", dto.FileToSendFullPath, "application/zip");

                    var response = await client.ExecuteAsync(request, CancellationToken.None).ConfigureAwait(false);
                    // 403 and 404 have no case of their own here; they fall to default and return
                    // null.
                    switch (response.StatusCode)
                    {
                        case System.Net.HttpStatusCode.OK:
                        case System.Net.HttpStatusCode.Created:
                        case System.Net.HttpStatusCode.Accepted:
                        case System.Net.HttpStatusCode.NoContent:
                            return new CentralResultDTO(true, response.Content, null);
                        case System.Net.HttpStatusCode.Unauthorized:
                            logger.Warn("Token wygasł, ale spróbujemy się zalogować ponownie");
                            throw new UnauthorizedAccessException();
                        // Every other status is logged with RestSharp's error details and gives
                        // null.
                        default:
                            logger.Error("SendPostZipToCentral - nie udało się wysłać paczki do centrali. Błąd REST: {Blad}", response.GetDetailedErrorMessage());
                            return null;
                    }
                }
            }
            catch (UnauthorizedAccessException)
            {
                throw;
            }
            catch (Exception err)
            {
                logger.Error(err, "Błąd w komunikacji z centralą (POST zip)");
                return new CentralResultDTO(false, null, err.Message);
            }
        }

        /// <summary>
        /// Because this method is not async, the ArgumentExceptions below are thrown at call time,
        /// not stored in the returned task.
        /// </summary>
        public Task<bool> ReportState(PluginLogDto dto, OAuthTokenResult token)
        {
            // A missing PluginName is rejected before anything is sent, as is a null dto.
            if (dto == null || dto.PluginName == null)
            {
                throw new ArgumentException("Brak danych do wysłania");
            }
            if (token == null || token.AccessToken == null)
            {
                throw new ArgumentException("Brak tokena!");
            }
            // Argument checks are done, so only failures from the save call itself can reach the
            // returned task.
            return ReportStateInternal(dto, token);
        }

        /// <summary>
        /// Returns true whenever SavePluginLogs completes without throwing. Any exception,
        /// UnauthorizedAccessException included, faults the task and is not logged here.
        /// </summary>
        private async Task<bool> ReportStateInternal(PluginLogDto dto, OAuthTokenResult token)
        {
            // The single DTO is wrapped in a one-element list to match the batch-style
            // SavePluginLogs signature.
            await oAuthService.SavePluginLogs(new List<PluginLogDto> { dto }, token).ConfigureAwait(false);
            return true;
        } 
    }
}
