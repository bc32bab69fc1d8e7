/*
 * Holds the token endpoint's JSON reply, mapped from its snake_case field names by
 * Newtonsoft.Json, together with a one-field wrapper used to read a client's registration status
 * reply.
 */
using Newtonsoft.Json;
using System;

namespace Dravodor.VarastoStore.Model.OAuth
{
    public class OAuthTokenResult
    {
        [JsonProperty(PropertyName = "access_token")]
        public string AccessToken { get; set; }

        [JsonProperty(PropertyName = "expires_in")]
        public int ExpiresIn { get; set; }

        [JsonProperty(PropertyName = "token_type")]
        public string TokenType { get; set; }

        /// <summary>
        /// OAuthService.Login fills this after deserializing: local current time plus ExpiresIn
        /// seconds, so 3600 gives a time one hour after login.
        /// </summary>
        [JsonProperty(PropertyName = "expiration_date")]
        public DateTime ExpirationDate { get; set; }

        [JsonProperty(PropertyName = "parameters")]
        public string Parameters { get; set; }
    }

    public class RegistrationStatusDto
    {
        public RegistrationStatus Status { get; set; }
    }
}
