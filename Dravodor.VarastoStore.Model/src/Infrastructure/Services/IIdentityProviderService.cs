/*
 * Contract for getting Varasto credentials, either blocking or asynchronously with a cancellation
 * token.
 */
using System.Threading;
using System.Threading.Tasks;
using Dravodor.VarastoStore.Model.Entities;

namespace Dravodor.VarastoStore.Model.Infrastructure.Services;

public interface IIdentityProviderService
{
    VarastoCredentials GetCredentials();
    Task<VarastoCredentials> GetCredentialsAsync( CancellationToken cancellationToken );
}
