/*
 * Result of a plugin authorization. It holds whether the plugin is authorized, whether a
 * connection string is allowed, its cron schedule and its parameters. It also serves as an
 * equality comparer that compares all four values, so a changed authorization can be detected.
 */
namespace Dravodor.VarastoStore.Model
{
    using System.Collections.Generic;
    using Dravodor.VarastoStore.Model.Infrastructure.Extensions;
    using Seterlund.CodeGuard;

    public class PluginAuthorizationDto : IEqualityComparer<PluginAuthorizationDto>
    {
        public bool Result { get; private set; }

        public bool ConnectionStringAllowed { get; private set; }

        public string CronExpression { get; private set; }

        public string PluginParameters { get; private set; }

        /// <summary>
        /// An unauthorized result needs no cron, so the cron and the parameters stay null.
        /// </summary>
        public static PluginAuthorizationDto GetUnauthorized()
        {
            return new PluginAuthorizationDto(false, false, null);
        }

        public PluginAuthorizationDto(bool result, bool connectionStringAllowed, string cronExpression, string pluginParameters = null)
        {
            // An authorized result must have a non-blank cron expression. The guard throws
            // otherwise.
            if (result)
            {
                Guard.That(cronExpression).IsNotNullOrWhiteSpace();
            }

            this.Result = result;
            this.ConnectionStringAllowed = connectionStringAllowed;
            this.CronExpression = cronExpression;
            this.PluginParameters = pluginParameters;
        }

        #region IEqualityComparer implementation
        /// <summary>
        /// Compares the two strings by value and the two flags directly. Both arguments must be
        /// non-null.
        /// </summary>
        public bool Equals(PluginAuthorizationDto x, PluginAuthorizationDto y)
        {
            if (x.CronExpression != y.CronExpression)
            {
                return false;
            }

            if (x.ConnectionStringAllowed != y.ConnectionStringAllowed)
            {
                return false;
            }

            if (x.PluginParameters != y.PluginParameters)
            {
                return false;
            }

            if (x.Result != y.Result)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The null-safe hash is used because the cron and the parameters are null in unauthorized
        /// results.
        /// </summary>
        public int GetHashCode(PluginAuthorizationDto obj)
        {
            var hash = 17;
            hash = hash * 23 + obj.CronExpression.GetNullSafeHashCode();
            hash = hash * 23 + obj.PluginParameters.GetNullSafeHashCode();
            hash = hash * 23 + obj.ConnectionStringAllowed.GetHashCode();
            hash = hash * 23 + obj.Result.GetHashCode();

            return hash;
        }

        #endregion
    }
}
