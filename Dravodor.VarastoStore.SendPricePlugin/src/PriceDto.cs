/*
 * One price entry sent to the central server, serialized with short JSON keys. GetPriceData never
 * fills StartsApply or NewPrice, so they go out as null, and Source goes out as 2 unless something
 * sets it.
 */
using Newtonsoft.Json;

using System;

namespace Dravodor.VarastoStore.SendPricePlugin
{
    public class PriceDto
    {
        [JsonProperty("S")] //[MHD_ID_PS]
        public string SellingPointId { get; set; }

        [JsonProperty("P")] //ID_TOWARU
        public string ProductId { get; set; }

        [JsonProperty("B")] //KOD_KRESKOWY
        public string Barcode { get; set; }

        [JsonProperty("T")]
        public long Timestamp { get; set; }

        [JsonProperty("PR")] //ProductPrice
        public decimal Price { get; set; }

        [JsonProperty("SA")]
        public DateTime? StartsApply { get; set; }

        [JsonProperty("NPR")]
        public decimal? NewPrice { get; set; }

        [JsonProperty("SR")]
        public short Source { get; set; } = 2;
    }
}
