namespace Dravodor.AutoUpdater.KolexModules.ZapiszPlik
{
	using System.Xml.Serialization;

	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
	[System.SerializableAttribute()]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
	[System.Xml.Serialization.XmlRootAttribute(Namespace="", IsNullable=false)]
	public class ZapiszPlik {
		
		private string idPlikuField;
		
		private string sciezkaField;

		[System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string IdPliku {
			get {
				return this.idPlikuField;
			}
			set {
				this.idPlikuField = value;
			}
		}
		
		[System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
		public string Sciezka {
			get {
				return this.sciezkaField;
			}
			set {
				this.sciezkaField = value;
			}
		}
	}
}
