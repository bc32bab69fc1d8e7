using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Dravodor.VarastoStore.Model
{
    /// <summary>
    ///     Klasa token zawiera w sobie dane wraz data ważności tokena (expirationDate)
    /// </summary>
    public class Token
    {
        /// <summary>
        /// Field names in JSON come from the attributes, so renaming these fields does not change
        /// the wire format.
        /// </summary>
        [JsonProperty("access_token")] public string accessToken;

        [JsonProperty("expires_In")] public string expiresIn;
        /// <summary>
        /// No JSON name is set, so this is bound by its field name; the value is not derived from
        /// expiresIn here.
        /// </summary>
        public DateTime expirationDate;
    }

    /// <summary>
    /// The central's token response wraps the token together with named string parameters.
    /// </summary>
    public class TokenResult
    {
        [JsonProperty("Result")]
        public Token Result;

        [JsonProperty("Parameters")]
        public Dictionary<string, string> Parameters { get; set; }
    }
}
