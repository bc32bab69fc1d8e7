namespace Dravodor.AutoUpdater.KolexModules.ListaPlikow
{
	using System.Xml.Serialization;

	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
	[System.SerializableAttribute()]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
	[System.Xml.Serialization.XmlRootAttribute(Namespace="", IsNullable=false)]
	public class ListaPlikow {
		
		private string idPrzesylkiField;
		
		private string nazwaPlikuField;
		
		private string typPlikuField;
		
		private string wersjaPlikuField;
		
		private string typPrzesylkiField;
		
		private string idAplikacjiZrodloField;
		
		private string idAplikacjiCelField;
		
		private string wersjaField;
		
		private string wersjaPopField;
		
		private string kierunekField;
		
		private System.DateTime dataOdbWysPoczField;
		
		private bool dataOdbWysPoczFieldSpecified;
		
		private System.DateTime dataOdbWysKonField;
		
		private bool dataOdbWysKonFieldSpecified;
		
		private System.DateTime dataWykOdPoczField;
		
		private bool dataWykOdPoczFieldSpecified;
		
		private System.DateTime dataWykOdKonField;
		
		private bool dataWykOdKonFieldSpecified;
		
		private System.DateTime dataWykDoPoczField;
		
		private bool dataWykDoPoczFieldSpecified;
		
		private System.DateTime dataWykDoKonField;
		
		private bool dataWykDoKonFieldSpecified;
		
		private System.DateTime dataWpisuPoczField;
		
		private bool dataWpisuPoczFieldSpecified;
		
		private System.DateTime dataWpisuKonField;
		
		private bool dataWpisuKonFieldSpecified;
		
		private string statusField;
		
		private string cRCField;
		
		private string idInstalacjiField;

		[System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string IdPrzesylki {
			get {
				return this.idPrzesylkiField;
			}
			set {
				this.idPrzesylkiField = value;
			}
		}
		
		[System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string NazwaPliku {
			get {
				return this.nazwaPlikuField;
			}
			set {
				this.nazwaPlikuField = value;
			}
		}
		
		[System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string TypPliku {
			get {
				return this.typPlikuField;
			}
			set {
				this.typPlikuField = value;
			}
		}
		
		[System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string WersjaPliku {
			get {
				return this.wersjaPlikuField;
			}
			set {
				this.wersjaPlikuField = value;
			}
		}
		
		[System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string TypPrzesylki {
			get {
				return this.typPrzesylkiField;
			}
			set {
				this.typPrzesylkiField = value;
			}
		}
		
		[System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string IdAplikacjiZrodlo {
			get {
				return this.idAplikacjiZrodloField;
			}
			set {
				this.idAplikacjiZrodloField = value;
			}
		}
		
		[System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string IdAplikacjiCel {
			get {
				return this.idAplikacjiCelField;
			}
			set {
				this.idAplikacjiCelField = value;
			}
		}
		
		[System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string Wersja {
			get {
				return this.wersjaField;
			}
			set {
				this.wersjaField = value;
			}
		}
		
		[System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string WersjaPop {
			get {
				return this.wersjaPopField;
			}
			set {
				this.wersjaPopField = value;
			}
		}
		
		[System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string Kierunek {
			get {
				return this.kierunekField;
			}
			set {
				this.kierunekField = value;
			}
		}
		
		[System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, DataType="date")]
		public System.DateTime DataOdbWysPocz {
			get {
				return this.dataOdbWysPoczField;
			}
			set {
				this.dataOdbWysPoczField = value;
			}
		}
		
		[System.Xml.Serialization.XmlIgnoreAttribute()]
		public bool DataOdbWysPoczSpecified {
			get {
				return this.dataOdbWysPoczFieldSpecified;
			}
			set {
				this.dataOdbWysPoczFieldSpecified = value;
			}
		}
		
		[System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, DataType="date")]
		public System.DateTime DataOdbWysKon {
			get {
				return this.dataOdbWysKonField;
			}
			set {
				this.dataOdbWysKonField = value;
			}
		}
		
		[System.Xml.Serialization.XmlIgnoreAttribute()]
		public bool DataOdbWysKonSpecified {
			get {
				return this.dataOdbWysKonFieldSpecified;
			}
			set {
				this.dataOdbWysKonFieldSpecified = value;
			}
		}
		
		[System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, DataType="date")]
		public System.DateTime DataWykOdPocz {
			get {
				return this.dataWykOdPoczField;
			}
			set {
				this.dataWykOdPoczField = value;
			}
		}
		
		[System.Xml.Serialization.XmlIgnoreAttribute()]
		public bool DataWykOdPoczSpecified {
			get {
				return this.dataWykOdPoczFieldSpecified;
			}
			set {
				this.dataWykOdPoczFieldSpecified = value;
			}
		}
		
		[System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, DataType="date")]
		public System.DateTime DataWykOdKon {
			get {
				return this.dataWykOdKonField;
			}
			set {
				this.dataWykOdKonField = value;
			}
		}
		
		[System.Xml.Serialization.XmlIgnoreAttribute()]
		public bool DataWykOdKonSpecified {
			get {
				return this.dataWykOdKonFieldSpecified;
			}
			set {
				this.dataWykOdKonFieldSpecified = value;
			}
		}
		
		[System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, DataType="date")]
		public System.DateTime DataWykDoPocz {
			get {
				return this.dataWykDoPoczField;
			}
			set {
				this.dataWykDoPoczField = value;
			}
		}
		
		[System.Xml.Serialization.XmlIgnoreAttribute()]
		public bool DataWykDoPoczSpecified {
			get {
				return this.dataWykDoPoczFieldSpecified;
			}
			set {
				this.dataWykDoPoczFieldSpecified = value;
			}
		}
		
		[System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, DataType="date")]
		public System.DateTime DataWykDoKon {
			get {
				return this.dataWykDoKonField;
			}
			set {
				this.dataWykDoKonField = value;
			}
		}
		
		[System.Xml.Serialization.XmlIgnoreAttribute()]
		public bool DataWykDoKonSpecified {
			get {
				return this.dataWykDoKonFieldSpecified;
			}
			set {
				this.dataWykDoKonFieldSpecified = value;
			}
		}
		
		[System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public System.DateTime DataWpisuPocz {
			get {
				return this.dataWpisuPoczField;
			}
			set {
				this.dataWpisuPoczField = value;
			}
		}
		
		[System.Xml.Serialization.XmlIgnoreAttribute()]
		public bool DataWpisuPoczSpecified {
			get {
				return this.dataWpisuPoczFieldSpecified;
			}
			set {
				this.dataWpisuPoczFieldSpecified = value;
			}
		}
		
		[System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public System.DateTime DataWpisuKon {
			get {
				return this.dataWpisuKonField;
			}
			set {
				this.dataWpisuKonField = value;
			}
		}
		
		[System.Xml.Serialization.XmlIgnoreAttribute()]
		public bool DataWpisuKonSpecified {
			get {
				return this.dataWpisuKonFieldSpecified;
			}
			set {
				this.dataWpisuKonFieldSpecified = value;
			}
		}
		
		[System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string Status {
			get {
				return this.statusField;
			}
			set {
				this.statusField = value;
			}
		}
		
		[System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string CRC {
			get {
				return this.cRCField;
			}
			set {
				this.cRCField = value;
			}
		}
		
		[System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string IdInstalacji {
			get {
				return this.idInstalacjiField;
			}
			set {
				this.idInstalacjiField = value;
			}
		}
	}
}
