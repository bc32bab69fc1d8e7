/*
 * The same TAK and NIE members, declared again for PobierzPlik.
 */
namespace Dravodor.AutoUpdater.KolexModules.PobierzPlik
{
	public enum BOOL { TAK, NIE }
}
