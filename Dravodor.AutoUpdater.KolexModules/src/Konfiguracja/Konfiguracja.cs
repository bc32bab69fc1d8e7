namespace Dravodor.AutoUpdater.KolexModules.Konfiguracja
{
	using System.Xml.Serialization;

	/// <summary>
	/// The Kolex exchange configuration: the installations taking part in exchanges.
	/// </summary>
	[XmlType(AnonymousType = true)]
	[XmlRoot(Namespace = "", IsNullable = false)]
	public class Konfiguracja
	{
		[XmlArrayItem("Instalacja", IsNullable = false)]
		public KonfiguracjaInstalacja[] Instalacje { get; set; }
	}

	[XmlType(AnonymousType = true)]
	public class KonfiguracjaInstalacja
	{
		public string IdInstalacji { get; set; }
		public string Nazwa { get; set; }
	}
}
