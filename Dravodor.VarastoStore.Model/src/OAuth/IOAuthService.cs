/*
 * Contract for an OAuth-protected server. Login with a client id and secret returns a token, which
 * is then passed to fetch instructions, update their status, read plugin authorizations, save
 * plugin logs and upload log files. Registration, its status check and the auth-server login
 * lookup take only the client id.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Dravodor.VarastoStore.Model.OAuth;

public interface IOAuthService
{
    string GetBaseUrl();

    OAuthTokenResult Login( string clientId, string clientSecret );
    
    Task<PluginAuthorizationResponseDto> GetPluginAuthorizationAsync( IEnumerable<PluginAuthorizationRequestDto> requestDto, OAuthTokenResult token );
    Task SavePluginLogs( IEnumerable<PluginLogDto> pluginLogs, OAuthTokenResult token );

    Task<bool> RegisterNewClient( string clientId, string clientSecret, string additionalInfo );
    
    Task<RegistrationStatus> CheckRegistrationStatus( string clientId );

    string GetAuthServerLogin( string clientId);
    Task<IList<InstructionDTO>> GetInstructions( OAuthTokenResult token );
    
    Task<bool> UpdateInstructionStatus( ConfirmInstructionListDTO instructions, OAuthTokenResult token );
    
    Task< bool > SendLogsFiles( string compressFileFolder, string logFileName, OAuthTokenResult token );
}
