/*
 * Three service contracts for the connector. IVarastoCentralService talks to the central server:
 * login, named token parameters, instructions, log upload, generic HTTP calls by host target,
 * zipped and wholesale uploads, and plugin state and authorization. IVarastoMediatorService relays
 * cron, instruction-confirmation, plugin-state and authorization updates.
 * IVarastoPluginHostService scans, authorizes, runs and cancels plugins. The first two extend
 * IAutoServiceRegister and the third extends IVarastoHost.
 */
using Dravodor.VarastoStore.PluginInterface;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Dravodor.VarastoStore.Model
{
    public interface IVarastoCentralService : IAutoServiceRegister
    {
        bool LoginUser(bool force = false);
        string GetCronExpressionFromTokenParameters(string name);
        string GetParameterFromToken(string name);
        T GetParameterFromToken<T>(string name);
        Task<IList<InstructionDTO>> GetInstructions();
        Task<bool> ConfirmInstructions(ConfirmInstructionListDTO instructions);
        Task<bool> SendLogsFiles(string compressFileFolder, string logFileName);
        /// <summary>
        /// Only GET takes a ResultType for the form of its result; POST, PATCH and PUT take a
        /// string body, while GET and DELETE send none.
        /// </summary>
        Task<CentralResultDTO> SendHttpGetRequest(HostTarget hostTarget, string apiUri, IList<KeyValuePair<string, string>> parameters, IList<KeyValuePair<string, string>> headers, ResultType resultType);
        Task<CentralResultDTO> SendHttpPostRequest(HostTarget hostTarget, string apiUri, IList<KeyValuePair<string, string>> parameters, string body, IList<KeyValuePair<string, string>> headers);
        Task<CentralResultDTO> SendHttpPatchRequest(HostTarget hostTarget, string apiUri, IList<KeyValuePair<string, string>> parameters, string body, IList<KeyValuePair<string, string>> headers);
        Task<CentralResultDTO> SendHttpPutRequest(HostTarget hostTarget, string apiUri, IList<KeyValuePair<string, string>> parameters, string body, IList<KeyValuePair<string, string>> headers);
        Task<CentralResultDTO> SendHttpDeleteRequest(HostTarget hostTarget, string apiUri, IList<KeyValuePair<string, string>> parameters, IList<KeyValuePair<string, string>> headers);

        /// <summary>
        /// Callers get an obsolete warning at build time that points them to SendHttpGetRequest.
        /// </summary>
        [Obsolete("This method will be deleted. Please use SendHttpGetRequest")]
        Task<CentralResultDTO> SendGetZipToCentral(string apiUri, IList<KeyValuePair<string, string>> parameters, string body, IList<KeyValuePair<string, string>> headers);
        /// <summary>
        /// Uploads one zipped package of an import (SendPostZipToCentralHandler).
        /// </summary>
        Task<CentralResultDTO> SendPostZipToCentral(string apiUri, IList<KeyValuePair<string, string>> parameters, PluginManagement.DTOs.SendPostDataDto dto, IList<KeyValuePair<string, string>> headers);
        /// <summary>
        /// Token parameter read as whole seconds; missing or not a number gives the SQL default of 30.
        /// </summary>
        int GetTimeoutFromTokenParameters(string name);
        /// <summary>
        /// Token parameter read as a package size; missing or not a number gives 20000.
        /// </summary>
        int GetNumberOfRecords(string name);
        /// <summary>
        /// Posts one package of stock rows to central; false when central refuses it or there is no token.
        /// </summary>
        bool SendWholesaleData(WholesaleAndClientAppDataDTOList data);

        /// <summary>
        /// These mirror IOAuthService.SavePluginLogs and GetPluginAuthorizationAsync, but callers
        /// pass no token.
        /// </summary>
        Task<bool> ReportState(PluginLogDto pluginHistory);
        Task<PluginAuthorizationResponseDto> GetPluginAuthorizationData(IEnumerable<PluginAuthorizationRequestDto> plugins);
    }


    public interface IVarastoMediatorService : IAutoServiceRegister
    {
        /// <summary>
        /// UpdateCron and UpdatePluginAuthorizations return bool directly, while the other mediator
        /// calls are asynchronous.
        /// </summary>
        bool UpdateCron(UpdateCronRequest request);
        Task<bool> SendConfirmInstructions(ConfirmInstructionRequest confirmReceived);

        Task<bool> ReportPluginState(PluginStateRequest request);


        [Obsolete("Use IPluginSchedulerService for reschedule")]
        Task<bool> UpdatePluginCron(UpdatePluginCronRequest request);
        bool UpdatePluginAuthorizations(UpdatePluginAuthorizationsRequest request);
    }

    public interface IVarastoPluginHostService : IVarastoHost
    {
        void ScanPlugins();
         void AuthorizePlugins(string instanceName);
        /// <summary>
        /// instructionId defaults to null, so a run that is not tied to an instruction can omit it.
        /// </summary>
        Task Execute(string pluginName, string parameters, string instanceName, Guid? instructionId = null);
        void CancelAllPluginJobs();
    }
}
