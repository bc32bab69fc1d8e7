/*
 * Input for the add-shipment module. Name and the Pliki paths are placeholder-expanded before
 * sending.
 */
namespace Dravodor.AutoUpdater.KolexModules
{
    public class DodajPrzesylkeParametersDTO : KolexDTO
    {
        public string ApplicationId { get; set; }
        public string Type { get; set; }
        public string Name { get; set; }
        public string[] Pliki { get; set; }
    }
}
