/*
 * Builds an HttpClient bound to the given base address that asks only for JSON; each caller owns
 * the returned client and disposes it.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Dravodor.KursyWalutNBP
{
    internal sealed class HttpClientFactory
    {
        public static HttpClient Create(String baseUri)
        {
            var httpClient = new HttpClient
            {
                BaseAddress = new Uri(baseUri)
            };

            // Clearing first leaves application/json as the only Accept value.
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/json"));

            return httpClient;
        }
    }
}
