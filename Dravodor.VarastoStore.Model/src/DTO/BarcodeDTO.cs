using System.Xml.Serialization;

namespace Dravodor.VarastoStore.Model.DTO
{
    /// <summary>
    /// Maps the KOD_KRESKOWY attribute of a T element; the other attributes are ignored on
    /// deserialization.
    /// </summary>
    public class BarcodeDTO
    {
        /*
         * <T KOD_KOSZTOWNIA="" DOSTAWCA_SYM="" DOSTAWCA_GID="" KOD_KRESKOWY="5904107100212"> </T>
         * */

        [XmlAttribute("KOD_KRESKOWY")]
        public string Barcode { get; set; }

    }
}
