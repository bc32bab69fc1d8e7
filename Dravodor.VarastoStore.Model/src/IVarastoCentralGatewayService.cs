/*
 * Declares the contract for talking to the central server and other hosts. Login returns an OAuth
 * token, and every other call takes that token. Those calls fetch and confirm instructions, upload
 * logs and package files, report plugin state, request plugin authorization, and send generic HTTP
 * requests with query parameters and headers given as key/value lists.
 */
using System.Threading.Tasks;
using System.Collections.Generic;
using Dravodor.VarastoStore.Model.OAuth;
using Dravodor.VarastoStore.PluginInterface;
using System;

namespace Dravodor.VarastoStore.Model
{
    /// <summary>
    /// Central Server access protocol
    /// </summary>
    public interface IVarastoCentralGatewayService : IAutoServiceRegister
    {
        /// <summary>
        /// Lets subscribers react when a call gets an unauthorized response.
        /// </summary>
        event EventHandler UnauthorizedResponse;

        /// <summary>
        /// Login is the only synchronous member; its result is the token argument taken by every
        /// other method.
        /// </summary>
        OAuthTokenResult Login(string username, string password);
        Task<IList<InstructionDTO>> GetInstructions(OAuthTokenResult token);
        Task<bool> ConfirmInstructions(ConfirmInstructionListDTO instructions, OAuthTokenResult token);
        Task<bool> SendLogsFiles(string compressFileFolder, string logFileName, OAuthTokenResult token);
        Task<PluginAuthorizationResponseDto> GetPluginAuthorizationAsync(IEnumerable<PluginAuthorizationRequestDto> plugins, OAuthTokenResult token);

        /// <summary>
        /// Only the GET variant takes a ResultType; POST, PATCH and PUT also take a string body,
        /// while GET and DELETE do not.
        /// </summary>
        Task<CentralResultDTO> SendHttpGetRequest(HostTarget hostTarget, string apiUri, IList<KeyValuePair<string, string>> parameters, OAuthTokenResult token, IList<KeyValuePair<string, string>> headers, ResultType resultType);

        Task<CentralResultDTO> SendHttpPostRequest(HostTarget hostTarget, string apiUri, IList<KeyValuePair<string, string>> parameters, string body, OAuthTokenResult token, IList<KeyValuePair<string, string>> headers);

        Task<CentralResultDTO> SendHttpPatchRequest(HostTarget hostTarget, string apiUri, IList<KeyValuePair<string, string>> parameters, string body, OAuthTokenResult token, IList<KeyValuePair<string, string>> headers);

        Task<CentralResultDTO> SendHttpPutRequest(HostTarget hostTarget, string apiUri, IList<KeyValuePair<string, string>> parameters, string body, OAuthTokenResult token, IList<KeyValuePair<string, string>> headers);

        Task<CentralResultDTO> SendHttpDeleteRequest(HostTarget hostTarget, string apiUri, IList<KeyValuePair<string, string>> parameters, OAuthTokenResult token, IList<KeyValuePair<string, string>> headers);

        [Obsolete("To be deleted (I hope) and moved to the plugin")]
        Task<CentralResultDTO> GetProductDataUpdateProduct(string apiUri, IList<KeyValuePair<string, string>> parameters, OAuthTokenResult token, IList<KeyValuePair<string, string>> headers);

        Task<bool> ReportState(PluginLogDto dto, OAuthTokenResult token);

        /// <summary>
        /// Posts the package file as multipart form data to central, with its import id and numbers.
        /// </summary>
        Task<CentralResultDTO> SendPostZipToCentral(string apiUri, IList<KeyValuePair<string, string>> parameters, PluginManagement.DTOs.SendPostDataDto dto, OAuthTokenResult token, IList<KeyValuePair<string, string>> headers);
    }

    /// <summary>
    /// The members are numbered from 1, so default(HostTarget) is 0 and matches none of them;
    /// callers must set a target explicitly.
    /// </summary>
    public enum HostTarget
    {
        [System.Obsolete("Use Other instead and provide full Uri in apiUri")]
        Central = 1,
        AuthServer = 2,

        Other = 3
    }
}
