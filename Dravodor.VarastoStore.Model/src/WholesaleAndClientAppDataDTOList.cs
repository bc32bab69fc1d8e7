/*
 * Wraps a list of records under the JSON key list. The property stays null unless it is set or
 * deserialized.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Dravodor.VarastoStore.Model
{
    public class WholesaleAndClientAppDataDTOList
    {
        [JsonProperty("list")]
        public IList<WholesaleAndClientAppDataDTO> WholesaleAndClientAppDataList { get; set; }
    }
}
