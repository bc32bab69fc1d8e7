/*
 * Holds a plugin's authorization answer (its result, expiry, cron schedule, parameters and API
 * access list) and also serves as a value comparer for such answers. The constructor requires a
 * non-blank cron expression whenever the result is true. It also always leaves ApiAccess non-null,
 * which Equals relies on when it walks both lists.
 */
using Dravodor.VarastoStore.Model.Infrastructure.Extensions;
using RestSharp;
using RestSharp.Serializers;
using Seterlund.CodeGuard;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dravodor.VarastoStore.Model
{
    /// <summary>
    /// Comparer over the instance's arguments, not over itself; ApiAccess is compared entry by
    /// entry and left out of the hash.
    /// </summary>
    public class PluginAuthorizationDTO : IEqualityComparer<PluginAuthorizationDTO>
    {
        public bool Result { get; private set; }
        public DateTime ExpiresAt { get; private set; }
        public bool ConnectionStringAllowed { get; private set; }
        public string CronExpression { get; private set; }
        public string PluginParameters { get; private set; }
        public IEnumerable<ApiAccessDTO> ApiAccess { get; private set; }


        /// <summary>
        /// Result is false, so the cron guard is skipped; expiry is DateTime.MinValue and ApiAccess
        /// is an empty list.
        /// </summary>
        public static PluginAuthorizationDTO GetUnauthorized()
        {
            return new PluginAuthorizationDTO(false, DateTime.MinValue, false, null, null);
        }

        /// <summary>
        /// Scalar fields are checked first and the API list last; a null x or y throws rather than
        /// returning false.
        /// </summary>
        public bool Equals(PluginAuthorizationDTO x, PluginAuthorizationDTO y)
        {
            if (x.CronExpression != y.CronExpression)
                return false;
            if (x.ConnectionStringAllowed != y.ConnectionStringAllowed)
                return false;
            if (x.PluginParameters != y.PluginParameters)
                return false;
            if (x.Result != y.Result)
                return false;
            if (x.ExpiresAt != y.ExpiresAt)
                return false;
            // The lists compare entry by entry, in order, with ApiAccessDTO's comparer.
            return x.ApiAccess.SequenceEqual(y.ApiAccess, new ApiAccessDTO());
        }
        public int GetHashCode(PluginAuthorizationDTO obj)
        {
            unchecked
            {
                // Each field folds in as hash * 23 + fieldHash, starting from 17, so the first
                // step gives 17 * 23 = 391 plus the cron hash; unchecked lets the products wrap
                // instead of throwing.
                int hash = 17;
                hash = hash * 23 + obj.CronExpression.GetNullSafeHashCode();
                hash = hash * 23 + obj.PluginParameters.GetNullSafeHashCode();
                hash = hash * 23 + obj.ConnectionStringAllowed.GetHashCode();
                hash = hash * 23 + obj.Result.GetHashCode();
                hash = hash * 23 + obj.ExpiresAt.GetHashCode();
                return hash;
            }
        }

        public PluginAuthorizationDTO(bool result, DateTime expiresAt, bool connectionStringAllowed, string cronExpression, string pluginParameters = null, IList<ApiAccessDTO> apiAccess = null)
        {
            //Result może być też false gdy przyjdzie "nie istneiejący plugin"
            if (result)
                Guard.That(cronExpression).IsNotNullOrWhiteSpace();
            Result = result;
            ExpiresAt = expiresAt;
            ConnectionStringAllowed = connectionStringAllowed;
            CronExpression = cronExpression;
            PluginParameters = pluginParameters;
            // The caller's list is stored itself, not copied, so later changes to it show through
            // ApiAccess.
            if (apiAccess != null)
                ApiAccess = apiAccess;
            else
                ApiAccess = new List<ApiAccessDTO>();
        }
    }


}
