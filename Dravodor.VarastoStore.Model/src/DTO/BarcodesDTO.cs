/*
 * Maps an XML TOWARY root element whose repeated T child elements deserialize into the Barcodes
 * list.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Dravodor.VarastoStore.Model.DTO
{
    [XmlRoot(ElementName = "TOWARY")]
    public class BarcodesDTO
    {
            [XmlElement(ElementName = "T")]
            public List<BarcodeDTO> Barcodes { get; set; }
    }

}
