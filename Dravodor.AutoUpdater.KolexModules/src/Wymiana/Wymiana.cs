namespace Dravodor.AutoUpdater.KolexModules.Wymiana
{
	using System.Xml.Serialization;

	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
	[System.SerializableAttribute()]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
	[System.Xml.Serialization.XmlRootAttribute(Namespace="", IsNullable=false)]
	public class Wymiana {
		
		private string idInstalacjiField;
		
		private string idPrzesylkiField;
		
		private typWymiany typField;
		
		private BOOL oknoPostepuField;
		
		private bool oknoPostepuFieldSpecified;
		
		private BOOL automatField;
		
		private bool automatFieldSpecified;

		[System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string IdInstalacji {
			get {
				return this.idInstalacjiField;
			}
			set {
				this.idInstalacjiField = value;
			}
		}
		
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
		public typWymiany Typ {
			get {
				return this.typField;
			}
			set {
				this.typField = value;
			}
		}
		
		[System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public BOOL OknoPostepu {
			get {
				return this.oknoPostepuField;
			}
			set {
				this.oknoPostepuField = value;
			}
		}
		
		[System.Xml.Serialization.XmlIgnoreAttribute()]
		public bool OknoPostepuSpecified {
			get {
				return this.oknoPostepuFieldSpecified;
			}
			set {
				this.oknoPostepuFieldSpecified = value;
			}
		}
		
		[System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public BOOL Automat {
			get {
				return this.automatField;
			}
			set {
				this.automatField = value;
			}
		}
		
		[System.Xml.Serialization.XmlIgnoreAttribute()]
		public bool AutomatSpecified {
			get {
				return this.automatFieldSpecified;
			}
			set {
				this.automatFieldSpecified = value;
			}
		}
	}
}
