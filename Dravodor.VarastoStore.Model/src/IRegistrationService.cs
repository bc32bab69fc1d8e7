/*
 * Registers a client by id, secret and extra info for an instance, reporting success.
 */
using System.Threading.Tasks;

namespace Dravodor.VarastoStore.Model
{
    public interface IRegistrationService
    {
        Task<bool> Register(string clientId, string clientSecret, string additionalInfo, string instanceName);
    }
}
