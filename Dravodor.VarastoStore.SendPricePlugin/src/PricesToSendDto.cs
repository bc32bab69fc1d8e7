/*
 * The request body: the batch of prices under the JSON key "list".
 */
using Newtonsoft.Json;

using System.Collections.Generic;

namespace Dravodor.VarastoStore.SendPricePlugin
{
    public class PricesToSendDto
    {
        [JsonProperty("list")]
        public IList<PriceDto> List { get; set; }
    }
}
