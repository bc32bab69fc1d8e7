/*
 * JSON payload carrying a list of barcodes, serialized under the short property name B.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Dravodor.VarastoStore.Model.DTO
{
    public class UpdateProductDatabaseJsonDTO
    {
        [JsonProperty(PropertyName = "B")]
        public List<string> Barcodes { get; set; }
    }
}
