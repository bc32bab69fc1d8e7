/*
 * Reads the activeMq section of app.config into a static property when Initialize runs. Until
 * then, or when the section is missing or has another handler type, ActiveMqConfigureSection is
 * null. The section exposes an enable flag and the broker URI, destination and credentials as
 * read-only properties.
 */
using System.Configuration;

namespace Dravodor.AutoUpdater.WinService
{
    /// <summary>
    /// Reads the "activeMq" section of the service's app.config; without the section it stays
    /// null and the mock bus is used.
    /// </summary>
    public static class ActiveMqConfigure
    {
        public const string SectionName = "activeMq";

        public static ActiveMqConfigureSection ActiveMqConfigureSection { get; private set; }

        public static void Initialize()
        {
            // The as cast gives null instead of throwing when the section is declared with a type
            // other than ActiveMqConfigureSection.
            ActiveMqConfigureSection = ConfigurationManager.GetSection(SectionName) as ActiveMqConfigureSection;
        }
    }

    public class ActiveMqConfigureSection : ConfigurationSection
    {
        /// <summary>
        /// A missing enable attribute reads as false, so the section has to opt in explicitly.
        /// </summary>
        [ConfigurationProperty("enable", DefaultValue = false)]
        public bool Enable => (bool)this["enable"];

        [ConfigurationProperty("brokerUri")]
        public string BrokerUri => (string)this["brokerUri"];

        [ConfigurationProperty("destination")]
        public string Destination => (string)this["destination"];

        [ConfigurationProperty("username")]
        public string Username => (string)this["username"];

        [ConfigurationProperty("password")]
        public string Password => (string)this["password"];
    }
}
