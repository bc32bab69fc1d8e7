/*
 * Plain data holder with five settable properties and no logic of its own.
 */
namespace Dravodor.AutoUpdater.KolexModules
{
	public class Przesylka
	{
		public string IdPrzesylki { get; set; }
		public string Wersja { get; set; }
		public string Nazwa { get; set; }
		public long Rozmiar { get; set; }
		public string Status { get; set; }
	}
}
