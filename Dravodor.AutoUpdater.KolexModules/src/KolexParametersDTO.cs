/*
 * Connection settings. Blank values are filled in by GetKolexProperties from host properties.
 */
namespace Dravodor.AutoUpdater.KolexModules
{
    public class KolexParametersDTO
    {
        public string Host { get; set; }
        public string InstanceId { get; set; }
    }
}
