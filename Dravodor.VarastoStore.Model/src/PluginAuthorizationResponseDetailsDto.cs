/*
 * Mutable per-plugin authorization answer from the central service. The connection-string flag is
 * nullable, so a missing value can be told apart from false.
 */
namespace Dravodor.VarastoStore.Model
{
    public class PluginAuthorizationResponseDetailsDto
    {
        public string PluginName { get; set; }

        public bool IsAuthorized { get; set; }

        public string CronExpression { get; set; }

        public bool? ConnectionStringAllowed { get; set; }

        public string Parameters { get; set; }
    }
}
