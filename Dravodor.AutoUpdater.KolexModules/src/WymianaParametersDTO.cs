/*
 * A parameter DTO carrying only the inherited Kolex connection settings.
 */
namespace Dravodor.AutoUpdater.KolexModules
{
    public class WymianaParametersDTO : KolexDTO
    {
    }
}
