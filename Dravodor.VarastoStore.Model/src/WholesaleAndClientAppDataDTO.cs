/*
 * One data record. Json.NET reads and writes each property under the short name in its
 * JsonProperty attribute.
 */
using Newtonsoft.Json;

namespace Dravodor.VarastoStore.Model
{
    public class WholesaleAndClientAppDataDTO
    {
        [JsonProperty("S")]
        public string SellingPointId { get; set; }

        [JsonProperty("P")]
        public string ProductId { get; set; }

        [JsonProperty("B")]
        public string Barcode { get; set; }

        [JsonProperty("Q")]
        public decimal Quantity { get; set; }

        [JsonProperty("T")]
        public long Timestamp { get; set; }

        [JsonProperty("U")]
        public string UnitOfMeasure { get; set; }

        /// <summary>
        /// Starts at 2 and keeps that value when deserialized JSON has no SR.
        /// </summary>
        [JsonProperty("SR")]
        public short Source { get; set; } = 2;
    }
}
