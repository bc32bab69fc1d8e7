/*
 * Loads and saves a long timestamp at a given path asynchronously; saving reports success as a
 * bool.
 */
using System.Threading.Tasks;

namespace Dravodor.VarastoStore.Model
{
    public interface ITimestampService : IAutoServiceRegister
    {
        Task<long> GetTimestamp(string timestampPath);
        Task<bool> SaveTimestamp(long ts, string timestampPath);
    }
}
