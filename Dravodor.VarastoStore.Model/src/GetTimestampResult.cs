/*
 * Internal holder that pairs a timestamp with a flag saying whether that timestamp should be
 * saved.
 */
namespace Dravodor.VarastoStore.Model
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
