/*
 * Enums for Wymiana: BOOL with TAK and NIE, typWymiany with WO alone.
 */
namespace Dravodor.AutoUpdater.KolexModules.Wymiana
{
	public enum BOOL { TAK, NIE }

	public enum typWymiany { WO }
}
