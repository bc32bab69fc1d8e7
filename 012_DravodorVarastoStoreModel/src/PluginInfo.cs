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

        public PluginAuthorizationDto AuthInfo { get; set; }

        public PluginCentralAuthorizationDto CentralAuthorization { get; set; }

        /// <summary>
        /// Interface version and auth info are not guarded and may be null.
        /// </summary>
        public PluginInfo(Type pluginType, string name, string authKey, string version, Type interfaceType, string interfaceVersion, PluginAuthorizationDto authInfo)
        {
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
        /// Names compare case-insensitively, then AuthInfo uses object.Equals, which is reference
        /// equality unless overridden. A null x.AuthInfo throws here.
        /// </summary>
        public bool Equals(PluginInfo x, PluginInfo y)
        {
            if (string.Compare(x.Name, y.Name, true) != 0)
            {
                return false;
            }

            if (!x.AuthInfo.Equals(y.AuthInfo))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Hashes the name case-sensitively while Equals ignores case, so names differing only in
        /// case can land in different buckets.
        /// </summary>
        public int GetHashCode(PluginInfo pluginInfo)
        {
            if (pluginInfo == null)
            {
                throw new ArgumentNullException("pluginInfo");
            }

            return pluginInfo.Name.GetHashCode();
        }

        #endregion
    }
}
