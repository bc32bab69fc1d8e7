/*
 * One batch read from the database, with the timestamp to resume from; it is null when none was
 * returned.
 */
using Newtonsoft.Json;

using System.Collections.Generic;

namespace Dravodor.VarastoStore.SendPricePlugin
{
    internal class PricesDto
    {
        public long? NewTimestamp { get; set; }
        public List<PriceDto> Prices { get; set; }
    }
}
