/*
 * Maps one currency entry of an NBP rate table from JSON; the three rates are nullable, so an
 * entry without bid, ask or mid keeps null there.
 */
using Newtonsoft.Json;
using System;

namespace Dravodor.KursyWalutNBP
{
    [Serializable]
    public class KursWalutyDTO
    {
        [JsonProperty(PropertyName = "currency")]
        public String Waluta { get; set; }

        [JsonProperty(PropertyName = "code")]
        public String KodWaluty { get; set; }

        [JsonProperty(PropertyName = "bid")]
        public Decimal? KursKupna { get; set; }

        [JsonProperty(PropertyName = "ask")]
        public Decimal? KursSprzedazy { get; set; }

        [JsonProperty(PropertyName = "mid")]
        public Decimal? KursSredni { get; set; }
    }
}
