/*
 * A plain parameter holder which, unlike KolexDTO subclasses, carries no connection settings.
 */
namespace Dravodor.AutoUpdater.KolexModules
{
    public class GenerujInstalacjeParametersDTO
    {
        public string ApplicationId { get; set; }
        public string KolexInstanceIdFileName { get; set; }
    }
}
