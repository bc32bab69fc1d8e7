/*
 * Two plain classes nest one connection string under a root object; unset properties stay null.
 */
namespace Dravodor.AutoUpdater.Model
{
    public class ConnectionStrings
    {
        public string VorgrenConnection { get; set; }
    }

    public class RootAppsettings
    {
        public ConnectionStrings ConnectionStrings { get; set; }
    }

}
