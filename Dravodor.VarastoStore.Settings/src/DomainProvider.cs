using System.ComponentModel;

namespace Dravodor.VarastoStore.Settings
{
    /// <summary>
    /// These numeric values may be stored with the configuration, so renumbering members would
    /// change saved meanings.
    /// </summary>
    public enum DomainProvider
    {
        [Description("Brak bazy domenowej")]
        None = 0,
        [Description("iHurt - Sprzedaż Hurtowa")]
        iSH = 1,
        [Description("iFK - Finanse i Księgowość")]
        iFK = 2,
        /// <summary>
        /// Nazwa z wcześniejszej wersji (migracja z 0.8.x): baza sprzedaży hurtowej.
        /// </summary>
        Wfirma = iSH
    }
}
