/*
 * Reads and writes a stored long timestamp at a given file path, asynchronously.
 */
using System.Threading.Tasks;

namespace Dravodor.VarastoStore.SendPricePlugin
{
    public interface ITimestampService
    {
        Task<long> GetTimestamp(string timestampPath);
        Task<bool> SaveTimestamp(long ts, string timestampPath);
    }
}
