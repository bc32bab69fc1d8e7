/*
 * Carries the IdPs, IdPsPayback and NazwaPs values, Lokalizacja, the ListaRejestrow and
 * ListaMagazynow strings, and FTP host, credentials, folder and passive-mode flag;
 * FtpLibraryFactory passes it into the send tasks.
 */
namespace Dravodor.VarastoStore.ExporterPlugins
{
    public class DatabaseSettings
	{
		public string IdPs { get; set; }
		public string IdPsPayback{ get; set; }
		public string NazwaPs { get; set; }
		public string Lokalizacja { get; set; }
		public string ListaRejestrow { get; set; }
        public string ListaMagazynow { get; set; }
		public string FtpHost { get; set; }
		public string FtpUzytkownik { get; set;}
		public string FtpHaslo { get; set; }
		public string FtpKatalog { get; set; }
		public bool FtpCzyTrybPasywny { get; set; }
	}
}
