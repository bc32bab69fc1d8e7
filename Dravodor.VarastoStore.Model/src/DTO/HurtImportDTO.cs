/*
 * Plain data holder with three string properties, Towary, TowaryKlasy and Klasyfikacje, for an
 * import.
 */
namespace Dravodor.VarastoStore.Model.DTO
{
    public class HurtImportDTO
    {
        public string Towary { get; set; }
        public string TowaryKlasy { get; set; }
        public string Klasyfikacje { get; set; }
    }
}
