/*
 * Identifies one API endpoint by its URI and HTTP method, and lets such entries be compared and
 * hashed by those two values, for example in hash-based sets.
 */
namespace Dravodor.VarastoStore.Model
{
    using System.Collections.Generic;

    public class ApiAccessDTO : IEqualityComparer<ApiAccessDTO>
    {
        public string ApiUri { get; set; }

        public string ApiMethod { get; set; }

        #region IEqualityComparer implementation

        /// <summary>
        /// Two entries are equal only when both the URI and the method match exactly, with
        /// case-sensitive ordinal string comparison.
        /// </summary>
        public bool Equals(ApiAccessDTO x, ApiAccessDTO y)
        {
            if (x.ApiUri != y.ApiUri)
            {
                return false;
            }

            return x.ApiMethod == y.ApiMethod;
        }

        /// <summary>
        /// Both properties must be set before hashing, because GetHashCode is called on each of
        /// them. Example: if both strings hash to 0, the result is 17*23*23 = 8993.
        /// </summary>
        public int GetHashCode(ApiAccessDTO obj)
        {
            var hash = 17;
            hash = hash * 23 + obj.ApiUri.GetHashCode();
            hash = hash * 23 + obj.ApiMethod.GetHashCode();
            return hash;
        }
        #endregion
    }
}
