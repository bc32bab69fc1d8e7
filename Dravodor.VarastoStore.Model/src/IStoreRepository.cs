/*
 * Store data access: login data, read synchronously or asynchronously with cancellation, and
 * wholesale records read with a timestamp, record count and timeout, where a nullable new
 * timestamp comes back through the out parameter.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Dravodor.VarastoStore.Model
{
    public interface IStoreRepository : IRepository
    {
        LoginData GetLoginData();
        Task<LoginData> GetLoginDataAsync(CancellationToken cancellationToken);
        IList<WholesaleAndClientAppDataDTO> GetWholesaleData(long timestamp, int numberOfRecords, int timeout, out long? newTimestamp);

    }
}
