/*
 * Pairs the timestamp that a price batch starts from with whether the next timestamp should be
 * written back to the file.
 */
namespace Dravodor.VarastoStore.SendPricePlugin
{
    internal class GetTimestampResult
    {
        public long Timestamp;
        public bool ShouldSaveTimestamp;

        public GetTimestampResult(long timestamp, bool shouldSaveTimestamp)
        {
            Timestamp = timestamp;
            ShouldSaveTimestamp = shouldSaveTimestamp;
        }
    }
}
