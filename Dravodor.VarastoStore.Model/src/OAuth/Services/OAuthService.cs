/*
 * Talks to an OAuth server and its related API over HTTP through RestSharp clients built from the
 * named "oAuth" HttpClient. Login exchanges client credentials for a token and stamps a local
 * expiry on it; the other remote calls take that token and send it as a Bearer header. Client IDs
 * pass through GetAuthServerLogin, so login, registration and status checks all send the same
 * prefixed form. The URL, login prefix, scopes and a hardware-derived device ID are fixed in the
 * constructor, and each call creates and disposes its own client. Every call that sends a token
 * turns a 401 reply into an UnauthorizedAccessException instead of a return value.
 */
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Dravodor.VarastoStore.Model.Infrastructure;
using Newtonsoft.Json;
using NLog;
using RestSharp;
using DeviceId;
using System;
using RestSharp.Serializers.NewtonsoftJson;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Dravodor.VarastoStore.Model.OAuth.Services
{
    public sealed class OAuthService : IOAuthService, IAutoServiceRegister, IDisposable
    {
        private readonly string baseUrl;
        /// <summary>
        /// Prepended with an underscore to client IDs by GetAuthServerLogin when it is not blank.
        /// </summary>
        private readonly string loginPrefix;
        /// <summary>
        /// Parsed once from the space-separated scope setting; sent rejoined for token requests and
        /// as a list on registration.
        /// </summary>
        private readonly string[] scopes;
        /// <summary>
        /// Built once per instance and sent with every token request as device_id.
        /// </summary>
        private readonly string deviceId;
        private readonly ILogger logger;
        private readonly IHttpClientFactory httpClientFactory;

        /// <summary>
        /// Backing field for AssemblyVersion, null until first read.
        /// </summary>
        private Version _version;

        /// <summary>
        /// Lazily reads this assembly's version once and caches it; Login sends it as client_ver.
        /// </summary>
        private Version AssemblyVersion
        {
            get
            {
                if (_version == null)
                {
                    _version = GetType().Assembly.GetName().Version;
                }
                return _version;
            }
        }

        public OAuthService(
            ILogger logger,
            IVarastoConfigManager configManager,
            IHttpClientFactory httpClientFactory)
        {
            this.logger = logger;
            this.httpClientFactory = httpClientFactory;

            // Only guards the remote calls against a missing setting and is exposed by GetBaseUrl;
            // requests use relative paths resolved by the named "oAuth" HttpClient.
            baseUrl = configManager.ConnectorSettings.OAuthUrl;
            loginPrefix = configManager.ConnectorSettings.OAuthLoginPrefix;
            // Runs of spaces leave no empty entries, so "a  b" gives ["a", "b"] and is rejoined as
            // "a b".
            scopes = configManager.ConnectorSettings.Scopes.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Combines the Windows machine GUID, motherboard serial number and system drive serial
            // number into one identifier string.
            deviceId = new DeviceIdBuilder()
                .OnWindows(windows => windows
                    .AddMachineGuid()
                        .AddMotherboardSerialNumber()
                    .AddSystemDriveSerialNumber()
                )
                .ToString();
        }

        public string GetBaseUrl() => baseUrl;

        /// <summary>
        /// Performs a client_credentials grant against connect/token and returns the token with
        /// ExpirationDate set; any other outcome ends in an exception rather than null.
        /// </summary>
        public OAuthTokenResult Login(string clientId, string clientSecret)
        {
            if (baseUrl == null)
            {
                throw new InvalidOperationException("BaseUrl is not set");
            }
                

            using (var client = new RestClient(httpClientFactory.CreateClient("oAuth")))
            {
                var request = new RestRequest("connect/token", Method.Post);
                request.AddHeader("Content-Type", "application/x-www-form-urlencoded");

                // Mapped through GetAuthServerLogin so the ID matches the form used when the
                // client was registered.
                request.AddParameter("client_id", GetAuthServerLogin(clientId));
                request.AddParameter("client_secret", clientSecret);
                request.AddParameter("grant_type", "client_credentials");
                request.AddParameter("scope", string.Join(" ", scopes));
                request.AddParameter("client_ver", AssemblyVersion.ToString());
                request.AddParameter("device_id", deviceId);


                // Synchronous execution, so the calling thread blocks until the token server
                // answers.
                var response = client.Execute(request);

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    var res = JsonConvert.DeserializeObject<OAuthTokenResult>(response.Content);

                    if (res != null)
                    {
                        // Local clock plus the server's lifetime; ExpiresIn of 3600 gives an
                        // expiry one hour after this line runs.
                        res.ExpirationDate = DateTime.Now.AddSeconds(res.ExpiresIn);
                        logger.Info("Operacja logowania użytkownika {ClientId} do oAuthServer zakończyła się powodzeniem.", clientId);
                        return res;
                    }
                }
                else
                {
                    logger.Warn("Nie udało się zalogować użytkownika {ClientId} do oAuthServer. Błąd REST: {Blad}", clientId, response.GetDetailedErrorMessage());
                }
            }

            // Reached on any non-OK status and also on a 200 whose body deserializes to null; the
            // latter is not logged before this exception, which carries no message.
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Returns an ID that already starts with the prefix and an underscore unchanged, otherwise
        /// prefixes it when a prefix is configured: prefix "ABC" turns "123" into "ABC_123" and
        /// leaves "ABC_123" as is.
        /// </summary>
        public string GetAuthServerLogin(string clientId)
        {
            // With a blank or missing prefix this tests for a leading "_" only, and either branch
            // then returns the ID unchanged.
            if(clientId.StartsWith(loginPrefix + "_"))
            {
                return clientId;
            }
            else if (!string.IsNullOrWhiteSpace(loginPrefix))
            {
                return loginPrefix + "_" + clientId;
            }
            else
            {
                return clientId;
            }
        }

        /// <summary>
        /// Asks the server which plugins are authorized; OK returns the server's answer, 401 throws
        /// UnauthorizedAccessException, 403 denies every requested plugin locally, and anything
        /// else ends in InvalidOperationException.
        /// </summary>
        public async Task<PluginAuthorizationResponseDto> GetPluginAuthorizationAsync(IEnumerable<PluginAuthorizationRequestDto> requestDto, OAuthTokenResult token)
        {
            if (baseUrl == null)
            {
                throw new InvalidOperationException("BaseUrl is not set");
            }

            using (var client = new RestClient(httpClientFactory.CreateClient("oAuth")))
            {
                var request = new RestRequest("api/plugin/GetPluginData", Method.Post);
                request.AddHeader("Content-Type", "application/json");
                request.AddHeader("Authorization", "Bearer " + token.AccessToken);
                // Wrapped in an anonymous object, so the JSON body has one property named after
                // the parameter holding the request array.
                request.AddJsonBody(new { requestDto });

                var response = await client.ExecuteAsync(request).ConfigureAwait(false);

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    var res = JsonConvert.DeserializeObject<PluginAuthorizationResponseDto>(response.Content);

                    if (res != null)
                    {
                        logger.Info("Pobrano dane autoryzacyjne pluginów");
                        return res;
                    }
                    else
                    {
                        logger.Error("Nie udało się zdeserializować wyniku z serwera");
                    }
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    logger.Warn("Token wygasł. Nastąpi próba pobrania nowego");

                    // Left for the caller to catch, as the warning above expects a new token to be
                    // fetched.
                    throw new UnauthorizedAccessException();
                }
                else if (response.StatusCode == HttpStatusCode.Forbidden)
                {
                    // A 403 is treated as an answer, not an error: each requested plugin name
                    // comes back unauthorized, with no connection string and no cron expression.
                    var list = requestDto.ToList().ConvertAll(p => new PluginAuthorizationResponseDetailsDto() { PluginName = p.PluginName, IsAuthorized = false, ConnectionStringAllowed = false, CronExpression = null });

                    return new PluginAuthorizationResponseDto()
                    {
                        List = list
                    };
                }
                else
                {
                    logger.Warn("Nie udało pobrać danych autoryzacyjnych pluginów. Błąd REST: {Blad}", response.GetDetailedErrorMessage());
                }
            }

            // Reached after a null deserialization result or an unexpected status, both already
            // logged.
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Posts plugin logs; only 204 counts as success, 401 throws UnauthorizedAccessException,
        /// and any other status is logged and the call still completes normally.
        /// </summary>
        public async Task SavePluginLogs(IEnumerable<PluginLogDto> pluginLogs, OAuthTokenResult token)
        {
            if (baseUrl == null)
            {
                throw new InvalidOperationException("BaseUrl is not set");
            }
                
            using (var client = new RestClient(httpClientFactory.CreateClient("oAuth")))
            {
                var request = new RestRequest("api/plugin/Log", Method.Post);
                request.AddHeader("Content-Type", "application/json");
                request.AddHeader("Authorization", "Bearer " + token.AccessToken);
                // Wrapped in an anonymous object, so the body carries a single property named
                // after the parameter.
                request.AddJsonBody(new { pluginLogs });

                var response = await client.ExecuteAsync(request).ConfigureAwait(false);

                if (response.StatusCode == HttpStatusCode.NoContent)
                {
                    logger.Info("Wysłano logi pluginów");
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    logger.Warn("Token wygasł. Nastąpi próba pobrania nowego");

                    throw new UnauthorizedAccessException();
                }
                else
                {
                    logger.Warn("Nie udało wysłać logów pluginów. Błąd REST: {Blad}", response.GetDetailedErrorMessage());
                }
            }
        }

        /// <summary>
        /// Registers a client under its prefixed ID with the configured scopes; returns true only
        /// for 200, and every other status is logged and returns false.
        /// </summary>
        public async Task<bool> RegisterNewClient(string clientId, string clientSecret, string additionalInfo)
        {
            if (baseUrl == null)
            {
                throw new InvalidOperationException("BaseUrl is not set");
            }

            using (var client = new RestClient(httpClientFactory.CreateClient("oAuth")))
            {
                var request = new RestRequest("api/ClientRegistration/Register", Method.Post);
                request.AddHeader("Content-Type", "application/json");
                request.AddJsonBody(new { clientId = GetAuthServerLogin(clientId), clientSecret, scopes = scopes.ToList(), additionalInfo});

                var response = await client.ExecuteAsync(request).ConfigureAwait(false);

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    return true;
                }
                else
                {
                    logger.Warn("Nie udało się zarejestrować nowego klienta. Błąd REST: {Blad}", response.GetDetailedErrorMessage());
                    return false;
                }
            }
        }

        /// <summary>
        /// Queries the registration status for the prefixed client ID; a non-OK status is logged
        /// and reported as RegistrationStatus.Invalid.
        /// </summary>
        public async Task<RegistrationStatus> CheckRegistrationStatus(string clientId)
        {
            if (baseUrl == null)
            {
                throw new InvalidOperationException("BaseUrl is not set");
            }

            using (var client = new RestClient(httpClientFactory.CreateClient("oAuth")))
            {
                var request = new RestRequest("api/ClientRegistration/Status", Method.Get);
                Parameter parameter = Parameter.CreateParameter("clientId", GetAuthServerLogin(clientId), ParameterType.QueryString);
                request.AddParameter(parameter);

                var response = await client.ExecuteAsync(request).ConfigureAwait(false);

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    var res = JsonConvert.DeserializeObject<RegistrationStatusDto>(response.Content);

                    return res.Status;
                }
                else
                {
                    logger.Warn("Nie udało się pobrać informacji o statusie rejestracji. Błąd REST: {Blad}", response.GetDetailedErrorMessage());
                    return RegistrationStatus.Invalid;
                }
            }
        }

        /// <summary>
        /// Not async, so a missing token or access token throws ArgumentException at call time
        /// instead of inside the returned task; the same pattern is used by the next two public
        /// methods.
        /// </summary>
        public Task<IList<InstructionDTO>> GetInstructions(OAuthTokenResult token)
        {
            if (token == null || token.AccessToken == null)
            {
                throw new ArgumentException("Brak tokena!");
            }

            return GetInstructionsInternal(token);
        }

        public Task<bool> UpdateInstructionStatus(ConfirmInstructionListDTO instructions, OAuthTokenResult token)
        {
            if (token == null || token.AccessToken == null)
            {
                throw new ArgumentException("Brak tokena!");
            }

            return UpdateInstructionStatusInternal(instructions, token);
        }

        public Task<bool> SendLogsFiles(string compressFileFolder, string logFileName, OAuthTokenResult token)
        {
            if (token == null || token.AccessToken == null)
            {
                throw new ArgumentException("Brak tokena!");
            }

            return SendLogsFilesInternal(compressFileFolder, logFileName, token);
        }

        private async Task<IList<InstructionDTO>> GetInstructionsInternal(OAuthTokenResult token)
        {
            // The Newtonsoft serializer with NullValueHandling.Ignore only shapes request bodies;
            // the response below is deserialized directly with JsonConvert.
            using (var client = new RestClient(httpClientFactory.CreateClient("oAuth"), false, null, s => s.UseNewtonsoftJson(new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore })))
            {

                var request = new RestRequest($"/api/Instruction", Method.Get)
                {
                    RequestFormat = DataFormat.Json
                };
                request.AddHeader("Authorization", $"Bearer {token.AccessToken}");
                request.AddHeader("Accept", "application/json");
                var response = await client.ExecuteAsync(request).ConfigureAwait(false);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    // 200 yields the deserialized list, 204 an empty list, 401 an exception, and
                    // any other status is logged at Info level and returns null.
                    return JsonConvert.DeserializeObject<List<InstructionDTO>>(response.Content);
                }
                else if (response.StatusCode == HttpStatusCode.NoContent)
                {
                    return new List<InstructionDTO>();
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    logger.Warn("Token wygasł. Nastąpi próba pobrania nowego tokena");

                    throw new UnauthorizedAccessException();
                }


                logger.Info("Nie udało się pobrać danych z centrali. Błąd REST: {Blad}", response.GetDetailedErrorMessage());
                return null;
            }
        }


        private async Task<bool> UpdateInstructionStatusInternal(ConfirmInstructionListDTO instructions, OAuthTokenResult token)
        {
            // Null properties of the confirmation list are left out of the JSON body because of
            // NullValueHandling.Ignore.
            using (var client = new RestClient(httpClientFactory.CreateClient("oAuth"), false, null, s => s.UseNewtonsoftJson(new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore })))
            {

                var request = new RestRequest($"/api/Instruction/UpdateInstructionStatus", Method.Post) {
                    RequestFormat = DataFormat.Json
                };
                request.AddHeader("Authorization", $"Bearer {token.AccessToken}");
                request.AddHeader("Content-type", $"application/json");
                request.AddJsonBody(instructions);
                var response = await client.ExecuteAsync(request).ConfigureAwait(false);

                // Both 200 and 204 count as success; 401 throws, and every other status is logged
                // and returns false.
                if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.NoContent)
                {
                    return true;
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    logger.Warn("Token wygasł. Nastąpi próba pobrania nowego tokena");

                    throw new UnauthorizedAccessException();
                }

                logger.Info("Nie udało się wysłąć potwierdzenia do centrali. Błąd REST: {Blad}", response.GetDetailedErrorMessage());
                return false;
            }
        }

        /// <summary>
        /// Uploads one archive, found at the folder joined with the file name, as a multipart field
        /// named "files" with a zip content type.
        /// </summary>
        private async Task<bool> SendLogsFilesInternal(string compressFileFolder, string logFileName, OAuthTokenResult token)
        {
            using (var client = new RestClient(httpClientFactory.CreateClient("oAuth")))
            {
                var request = new RestRequest($"/api/Instruction/UploadCompressedLogFiles", Method.Post);
                request.AddFile("files", Path.Combine(compressFileFolder, logFileName), "application/zip");
                request.AddHeader("Authorization", "Bearer " + token.AccessToken);


                var response = await client.ExecuteAsync(request).ConfigureAwait(false);

                // 200 and 204 return true, 401 throws UnauthorizedAccessException, and every other
                // status is logged as an error and returns false.
                switch (response.StatusCode)
                {
                    case HttpStatusCode.OK:
                    case HttpStatusCode.NoContent:
                        return true;
                    case HttpStatusCode.Unauthorized:
                        logger.Warn("Token wygasł, ale spróbujemy się zalogować ponownie");
                        throw new UnauthorizedAccessException();

                    default:
                        logger.Error("SendLogsFiles - Nie udało się wysłać logów do cenrali. Błąd REST: {Blad}", response.GetDetailedErrorMessage());

                        return false;
                }
            }
        }


        private void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
