namespace Dravodor.AutoUpdater.KolexModules.PobierzPlik
{
	using System.Xml.Serialization;

	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
	[System.SerializableAttribute()]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
	[System.Xml.Serialization.XmlRootAttribute(Namespace="", IsNullable=false)]
	public class PobierzPlik {
		
		private string idPlikuField;
		
		private BOOL blobField;
		
		private bool blobFieldSpecified;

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
		public BOOL Blob {
			get {
				return this.blobField;
			}
			set {
				this.blobField = value;
			}
		}
		
		[System.Xml.Serialization.XmlIgnoreAttribute()]
		public bool BlobSpecified {
			get {
				return this.blobFieldSpecified;
			}
			set {
				this.blobFieldSpecified = value;
			}
		}
	}
}
