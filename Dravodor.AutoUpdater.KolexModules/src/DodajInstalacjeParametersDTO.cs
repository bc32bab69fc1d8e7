/*
 * Input for the add-installation module; Name becomes the new installation's name.
 */
namespace Dravodor.AutoUpdater.KolexModules
{
	public class DodajInstalacjeParametersDTO : KolexDTO
	{
		public string Name { get; set; }
	}
}
