/*
 * Case-insensitive property lookups on Json.NET tokens that return null instead of throwing when
 * something is missing.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Dravodor.VarastoStore.Model
{
    public static class JsonExtensions
    {
        /// <summary>
        /// Walks a colon-separated path one property at a time, so "a:b" on {"A":{"B":1}} yields 1.
        /// It stops with null when a segment is missing or the current token is not an object, such
        /// as an array.
        /// </summary>
        public static JToken GetPropertyFromPath(this JToken token, string path)
        {
            if (token == null)
            {
                return null;
            }

            var parts = path.Split(':');
            JToken result = token;

            foreach (var part in parts)
            {
                result = result.GetProperty(part);

                if (result == null)
                {
                    return null;
                }
            }

            return result;
        }

        public static JToken GetProperty(this JToken token, string name)
        {
            if (token == null)
            {
                return null;
            }

            if (token is JObject jObject && jObject.TryGetValue(name, StringComparison.OrdinalIgnoreCase, out var result))
            {
                return result;
            }

            return null;
        }

    }
}
