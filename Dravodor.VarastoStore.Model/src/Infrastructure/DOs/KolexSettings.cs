/*
 * Holds Kolex web service and database credentials, deserialized by the config migration from its
 * separate encrypted data file.
 */
namespace Dravodor.VarastoStore.Model.Infrastructure.DOs
{
    public class KolexSettings
    {
        public string KolexWsUser { get; set; }
        public string KolexWsPass { get; set; }
        public string KolexWsUrl { get; set; }

        public string KolexDbUser { get; set; }
        public string KolexDbPass { get; set; }
    }
}
