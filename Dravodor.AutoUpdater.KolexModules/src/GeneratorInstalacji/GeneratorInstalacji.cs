namespace Dravodor.AutoUpdater.KolexModules.GeneratorInstalacji
{
	using System.Xml.Serialization;

	/// <summary>
	/// Asks Kolex for a new installation id for a point (PS_ID), NIP and application.
	/// </summary>
	[XmlType(AnonymousType = true)]
	[XmlRoot(Namespace = "", IsNullable = false)]
	public class GeneratorInstalacji
	{
		public string Punkt { get; set; }
		public string NIP { get; set; }
		public string IdAplikacji { get; set; }
	}
}
