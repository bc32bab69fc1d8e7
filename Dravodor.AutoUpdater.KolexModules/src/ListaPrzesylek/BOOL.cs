/*
 * A two-member enum, TAK and NIE, for the ListaPrzesylek types.
 */
namespace Dravodor.AutoUpdater.KolexModules.ListaPrzesylek
{
	public enum BOOL { TAK, NIE }
}
