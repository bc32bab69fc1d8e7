/*
 * XmlSerializer shapes for a DodajPrzesylke request: a root element with no namespace holding
 * application and installation ids, a name, a type, two dates and a Pliki element whose Plik
 * entries each carry Nazwa and Typ.
 */
namespace Dravodor.AutoUpdater.KolexModules.DodajPrzesylke
{
	using System;
	using System.Xml.Serialization;

	/// <summary>
	/// A new package of files from one application to another.
	/// </summary>
	[XmlType(AnonymousType = true)]
	[XmlRoot(Namespace = "", IsNullable = false)]
	public class DodajPrzesylke
	{
		public string IdAplikacjiZrodlo { get; set; }
		public string IdAplikacjiCel { get; set; }
		public string IdInstalacji { get; set; }
		public string Nazwa { get; set; }
		public string TypPrzesylki { get; set; }
		/// <summary>
		/// DataType "date" writes only the yyyy-MM-dd part, so any time of day in the value is
		/// dropped on serialization.
		/// </summary>
		[XmlElement(DataType = "date")]
		public DateTime DataWykOd { get; set; }
		[XmlElement(DataType = "date")]
		public DateTime DataWys { get; set; }
		public typPliki Pliki { get; set; }
	}

	public class typPliki
	{
		/// <summary>
		/// XmlElement on the array makes each entry a repeated Plik element directly inside Pliki,
		/// with no extra wrapper element.
		/// </summary>
		[XmlElement("Plik")]
		public typPlik[] Plik { get; set; }
	}

	public class typPlik
	{
		public string Nazwa { get; set; }
		public string Typ { get; set; }
	}
}
