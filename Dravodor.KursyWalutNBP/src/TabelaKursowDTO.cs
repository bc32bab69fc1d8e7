/*
 * Maps one NBP rate table from JSON: its type letter, number, effective date, optional trading
 * date and currency entries. The service replaces Kursy with a filtered list when currency codes
 * are given.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Dravodor.KursyWalutNBP
{
    [Serializable]
    public class TabelaKursowDTO
    {
        [JsonProperty(PropertyName = "table")]
        public String Typ { get; set; }
        
        [JsonProperty(PropertyName = "no")]
        public String Numer { get; set; }
        
        [JsonProperty(PropertyName = "effectiveDate")]
        public DateTime DataPublikacji { get; set; }

        [JsonProperty(PropertyName = "tradingDate")]
        public DateTime? DataNotowania { get; set; }

        [JsonProperty(PropertyName = "rates")]
        public ICollection<KursWalutyDTO> Kursy { get; set; }
    }
}
