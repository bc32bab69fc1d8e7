/*
 * Lists the kinds of application the updater handles, and gives each a Description text such as
 * "ServiceVersion" for Service.
 */
using System.ComponentModel;

namespace Dravodor.AutoUpdater.Model
{
    public enum ApplicationType
    {
        [Description("AutoUpdaterVersion")] AutoUpdater = 0,
        [Description("ServiceVersion")] Service = 1,
        [Description("ClientVersion")] Client = 2,
        [Description("ClientUpdaterVersion")] ClientUpdater = 3,
        [Description("MigrationVersion")] Migration = 4
    }
}
