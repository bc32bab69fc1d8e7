/*
 * Base for module parameter DTOs. Construction always creates a KolexParameters instance.
 */
namespace Dravodor.AutoUpdater.KolexModules
{
    public abstract class KolexDTO
    {
        public KolexParametersDTO KolexParameters { get; set; }

        public KolexDTO()
        {
            KolexParameters = new KolexParametersDTO();
        }
    }
}
