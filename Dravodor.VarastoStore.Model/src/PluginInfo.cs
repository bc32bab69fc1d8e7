/*
 * Describes a loaded plugin: its types, name, auth key, versions and the authorization data that
 * applies to it. As an equality comparer, it treats plugins as equal when their names match
 * ignoring case and their AuthInfo values are equal.
 */
namespace Dravodor.VarastoStore.Model
{
    using System;
    using System.Collections.Generic;
    using Seterlund.CodeGuard;

    public class PluginInfo : IEqualityComparer<PluginInfo>
    {
        public Type PluginType { get; set; }

        public string Name { get; set; }

        public string AuthKey { get; set; }

        public string Version { get; set; }

        public string InterfaceVersion { get; set; }

        public Type InterfaceType { get; set; }

        /// <summary>
        /// AuthInfo is set by the constructor and may be null. CentralAuthorization is not set
        /// there and stays null until it is assigned.
        /// </summary>
        public PluginAuthorizationDto AuthInfo { get; set; }

        public PluginCentralAuthorizationDto CentralAuthorization { get; set; }

        public PluginInfo(Type pluginType, string name, string authKey, string version, Type interfaceType, string interfaceVersion, PluginAuthorizationDto authInfo)
        {
            // The interface version and authInfo are not checked. The auth key must also be
            // non-blank.
            Guard.That(pluginType).IsNotNull();
            Guard.That(interfaceType).IsNotNull();
            Guard.That(name).IsNotNull();
            Guard.That(authKey).IsNotNullOrWhiteSpace();
            Guard.That(version).IsNotNull();

            this.PluginType = pluginType;
            this.Name = name;
            this.AuthKey = authKey;
            this.AuthInfo = authInfo;
            this.Version = version;
            this.InterfaceType = interfaceType;
            this.InterfaceVersion = interfaceVersion;
        }

        #region IEqualityComparer

        /// <summary>
        /// Names compare case-insensitively, then AuthInfo by its values (PluginAuthorizationDto's
        /// comparer); two null AuthInfo values are equal.
        /// </summary>
        public bool Equals(PluginInfo x, PluginInfo y)
        {
            // With ignoreCase set to true, the comparison uses the current culture, matching the
            // comparer used in GetHashCode.
            if (string.Compare(x.Name, y.Name, true) != 0)
            {
                return false;
            }

            // When either AuthInfo is null, they are equal only if both are null. Otherwise the
            // values are compared.
            if (x.AuthInfo == null || y.AuthInfo == null ? x.AuthInfo != y.AuthInfo : !x.AuthInfo.Equals(x.AuthInfo, y.AuthInfo))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Hashes the name ignoring case, as Equals compares it.
        /// </summary>
        public int GetHashCode(PluginInfo pluginInfo)
        {
            // Null is rejected with an explicit exception, not left to fail when Name is read.
            if (pluginInfo == null)
            {
                throw new ArgumentNullException("pluginInfo");
            }

            // AuthInfo is not part of the hash, so entries that differ only in authorization share
            // a hash, which the equality contract allows.
            return StringComparer.CurrentCultureIgnoreCase.GetHashCode(pluginInfo.Name);
        }

        #endregion
    }
}
