/*
 * Adds caller headers to a RestSharp request and supplies a JSON content type when none was given.
 */
using System;
using System.Collections.Generic;
using RestSharp;

namespace Dravodor.VarastoStore.Model
{
    public static class RestRequestExtensions
    {
        /// <summary>
        /// Returns whether the caller gave a header named exactly Content-Type. The name is
        /// compared case-sensitively, so other spellings are added but not counted. Null headers on
        /// a POST add only application/json and return false.
        /// </summary>
        public static bool ApplyCustomHeaders(this RestRequest request, IList<KeyValuePair<string, string>> headers)
        {
            bool contentTypeExists = false;
            if (headers != null)
            {
                foreach (var item in headers)
                {
                    if (item.Key == "Content-Type")
                    {
                        contentTypeExists = true;
                    }

                    request.AddHeader(item.Key, item.Value);
                }
            }

            if (!contentTypeExists && request.Method != Method.Get)
            {
                request.AddHeader("Content-Type", "application/json");
            }

            return contentTypeExists;
        }
    }

}
