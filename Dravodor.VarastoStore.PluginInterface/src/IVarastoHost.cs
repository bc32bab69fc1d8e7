using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Dravodor.VarastoStore.PluginInterface
{
    /// <summary>
    /// Interface for VarastoStore host to communicate with plugins.
    /// </summary>
    public interface IVarastoHost
    {
        /// <summary>
        /// Register plugin instance using authentication key. 
        /// Method should return true if registration successfull or false if not. 
        /// If true is not returned, then the plugin should not be used with the VarastoStore host.
        /// </summary>
        /// <param name="plugin">Plugin object</param>
        /// <param name="authKey">Pre-defined authentication key.</param>
        /// <param name="instanceName">Unique instance name. Instance name should match with the key defined in appsettings.json in #/Config/Plugins/{plugin name}</param>
        bool Register(IVarastoPlugin plugin, string authKey, string instanceName);

        /// <summary>
        /// Unwrapped Varasto plugin wrapper version using object
        /// </summary>
        bool Register(object plugin, string authKey, string instanceName);


        /// <summary>
        /// Sends GET -request to central server
        /// 
        /// Deprecated! Use SendGetRequest instead
        /// </summary>
        /// <param name="plugin">Plugin</param>
        /// <param name="instanceName">Instance name</param>
        /// <param name="apiUri">Http path. Example "api/axapta_inventvatgroup"</param>
        /// <param name="parameters">Url-parameters. Each pair will be added automatically to Url and encoded.</param>
        /// <returns>CentralResultDTO object including request result</returns>
        [Obsolete("This method will be deleted. Use SendGetRequest instead")]
        Task<CentralResultDTO> SendGetToCentral(IVarastoPlugin plugin, string instanceName, string apiUri, IList<KeyValuePair<string, string>> parameters, IList<KeyValuePair<string, string>> headers);

        /// <summary>
        /// Unwrapped Varasto plugin wrapper version using object
        /// </summary>
        [Obsolete("This method will be deleted. Use SendGetRequest instead")]
        Task<CentralResultDTO> SendGetToCentral(object plugin, string instanceName, string apiUri, IList<KeyValuePair<string, string>> parameters, IList<KeyValuePair<string, string>> headers);

        /// <summary>
        /// Supersedes SendGetToCentral
        /// </summary>
        Task<CentralResultDTO> SendGetRequest(object plugin, string instanceName, string apiUri, IList<KeyValuePair<string, string>> parameters, IList<KeyValuePair<string, string>> headers, ResultType resultType = ResultType.String);

        /// <summary>
        /// Sends authenticated GET -request to authentication server
        /// </summary>
        /// <param name="parameters">Url-parameters. Each pair will be added automatically to Url and encoded.</param>
        Task<CentralResultDTO> SendGetToAuthServer(object plugin, string instanceName, string apiUri, IList<KeyValuePair<string, string>> parameters, IList<KeyValuePair<string, string>> headers);

        /// <summary>
        /// Sends POST -request to central server
        /// 
        /// Deprecated! Use SendPostRequest instead
        /// </summary>
        /// <param name="plugin">Plugin</param>
        /// <param name="instanceName">Instance name</param>
        /// <param name="apiUri">Http path. Example "api/axapta_inventvatgroup"</param>
        /// <param name="parameters">Url-parameters. Each pair will be added automatically to Url and encoded.</param>
        /// <param name="body">Json-string to be sent in POST-body</param>
        /// <returns>CentralResultDTO object including request result</returns>
        [Obsolete("This method will be deleted. Use SendPostRequest instead")]
        Task<CentralResultDTO> SendPostToCentral(IVarastoPlugin plugin, string instanceName, string apiUri, IList<KeyValuePair<string, string>> parameters, string body, IList<KeyValuePair<string, string>> headers);

        /// <summary>
        /// Unwrapped Varasto plugin wrapper version using object
        /// </summary>
        [Obsolete("This method will be deleted. Use SendPostRequest instead")]
        Task<CentralResultDTO> SendPostToCentral(object plugin, string instanceName, string apiUri, IList<KeyValuePair<string, string>> parameters, string body, IList<KeyValuePair<string, string>> headers);

        /// <summary>
        /// Supersedes SendPostToCentral
        /// Sends POST -request to central server
        /// </summary>
        Task<CentralResultDTO> SendPostRequest(object plugin, string instanceName, string apiUri, IList<KeyValuePair<string, string>> parameters, string body, IList<KeyValuePair<string, string>> headers);

        /// <summary>
        /// Sends authenticated POST -request to authentication server
        /// </summary>
        Task<CentralResultDTO> SendPostToAuthServer(object plugin, string instanceName, string apiUri, IList<KeyValuePair<string, string>> parameters, string body, IList<KeyValuePair<string, string>> headers);

        /// <summary>
        /// Sends PATCH -request to central server
        /// </summary>
        Task<CentralResultDTO> SendPatchRequest(object plugin, string instanceName, string apiUri, IList<KeyValuePair<string, string>> parameters, string body, IList<KeyValuePair<string, string>> headers);

        /// <summary>
        /// Sends PUT -request to central server
        /// </summary>
        Task<CentralResultDTO> SendPutRequest(object plugin, string instanceName, string apiUri, IList<KeyValuePair<string, string>> parameters, string body, IList<KeyValuePair<string, string>> headers);

        /// <summary>
        /// Sends DELETE -request to central server
        /// </summary>
        Task<CentralResultDTO> SendDeleteRequest(object plugin, string instanceName, string apiUri, IList<KeyValuePair<string, string>> parameters, IList<KeyValuePair<string, string>> headers);

        /// <summary>
        /// Logs with a Trace or Verbose log level
        /// </summary>
        /// <param name="plugin">Plugin</param>
        /// <param name="message">Message</param>
        void LogDebug(IVarastoPlugin plugin, string message);


        /// <summary>
        /// Unwrapped Varasto plugin wrapper version using object
        /// </summary>
        void LogDebug(object plugin, string message);

        /// <summary>
        /// Logs with an Information log level
        /// </summary>
        /// <param name="plugin">Plugin</param>
        /// <param name="message">Message</param>
        void LogInfo(IVarastoPlugin plugin, string message);

        /// <summary>
        /// Unwrapped Varasto plugin wrapper version using object
        /// </summary>
        void LogInfo(object plugin, string message);

        /// <summary>
        /// Logs with an Warning log level
        /// </summary>
        /// <param name="plugin">Plugin</param>
        /// <param name="message">Message</param>
        void LogWarning(IVarastoPlugin plugin, string message);

        /// <summary>
        /// Unwrapped Varasto plugin wrapper version using object
        /// </summary>
        void LogWarning(object plugin, string message);

        /// <summary>
        /// Logs with an Error log level
        /// </summary>
        /// <param name="plugin">Plugin</param>
        /// <param name="message">Message</param>
        /// <param name="ex">Exception. If defined, Exception.ToString is also logged</param>
        void LogError(IVarastoPlugin plugin, string message, Exception ex = null);

        /// <summary>
        /// Unwrapped Varasto plugin wrapper version using object
        /// </summary>
        void LogError(object plugin, string message, Exception ex = null);



        /// <summary>
        /// Returns environment name ("Development"/"Staging"/"Production")
        /// 
        /// You don't need to call Register before this
        /// </summary>
        string GetEnvironmentName();
        
    }
}
