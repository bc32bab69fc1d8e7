/*
 * Turns an XML data-packet string into a field map and a list of row dictionaries, then maps those
 * rows onto shipment and file objects. CreateFromString reads the FIELD metadata first and then
 * keeps, from each ROW, only the attributes named there. The Pobierz* methods read the resulting
 * Rows, so they only make sense on a packet built that way. Parse failures never throw; they come
 * back as a packet whose ErrorMessage is set. Mapping failures do throw a KolexModuleException.
 * Dispose only empties the collections.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Xml;
using Dravodor.AutoUpdater.KolexModules.Exceptions;

namespace Dravodor.AutoUpdater.KolexModules
{
    public class DataPacket : IDisposable
    {
        /// <summary>
        /// Maps each attrname to its fieldtype text from the metadata. It stays null on a
        /// default-constructed packet and on an error packet, which is why Dispose checks it.
        /// </summary>
        public IDictionary<string, object> Fields { get; set; }
        /// <summary>
        /// Each row holds only the attributes declared in Fields, and every value is stored as the
        /// raw attribute string.
        /// </summary>
        public IList<IDictionary<string, object>> Rows { get; set; }
        /// <summary>
        /// Set only when parsing failed. Callers test it instead of catching exceptions.
        /// </summary>
        public string ErrorMessage { get; set; }

        public DataPacket()
        {
            Rows = new List<IDictionary<string, object>>();
        }

        public static DataPacket CreateFromString(string resultString)
        {
            // Every exception here is caught: malformed XML, a FIELD without attrname or
            // fieldtype, or a repeated attrname that makes the dictionary Add throw. The caller
            // then gets an empty packet whose message includes the whole input string.
            try
            {
                var result = new DataPacket();

                var xml = new XmlDocument();
                xml.LoadXml(resultString);

                var xmlFields = xml.SelectNodes("//DATAPACKET/METADATA/FIELDS/FIELD");
                // ExpandoObject is used through IDictionary, so keys are matched case-sensitively
                // and adding the same key twice throws.
                IDictionary<string, object> fields = new ExpandoObject();
                foreach (XmlNode xmlField in xmlFields)
                {
                    var attrname = xmlField.Attributes["attrname"].Value;
                    var fieldtype = xmlField.Attributes["fieldtype"].Value;
                    fields.Add(attrname, fieldtype);
                }

                result.Fields = fields;

                var xmlRows = xml.SelectNodes("//DATAPACKET/ROWDATA/ROW");
                foreach (XmlNode xmlRow in xmlRows)
                {
                    IDictionary<string, object> row = new ExpandoObject();
                    // Looping over the declared fields drops undeclared attributes. An absent
                    // attribute leaves the key out of the row rather than storing null, and
                    // GetAttributeFromRow later reports it as missing.
                    foreach (var field in fields)
                    {
                        if (xmlRow.Attributes[field.Key] != null)
                        {
                            var value = xmlRow.Attributes[field.Key].Value;
                            row.Add(field.Key, value);
                        }
                    }

                    result.Rows.Add(row);
                }

                return result;
            }
            catch (Exception e)
            {
                return new DataPacket
                {
                    ErrorMessage = string.Format("Error reading DataPacket: {0}; xml:{1}", e.Message, resultString)
                };
            }
        }

        /// <summary>
        /// Throws when the key is absent or its value is null. Otherwise Convert.ChangeType
        /// converts the stored string, e.g. "1024" becomes 1024L for long. Text that cannot convert
        /// throws from ChangeType and is not caught here.
        /// </summary>
        private T GetAttributeFromRow<T>(IDictionary<string, object> row, string name)
        {
            if (!row.ContainsKey(name) || row[name] == null)
                throw new KolexModuleException(string.Format("Missing attribute '{0}'", name));

            return (T)Convert.ChangeType(row[name], typeof(T));
        }

        /// <summary>
        /// Builds one Przesylka per row in row order. The first row lacking any of the five
        /// attributes aborts the whole call with an exception.
        /// </summary>
        public IList<Przesylka> PobierzPrzesylki()
        {
            IList<Przesylka> przesylki = new List<Przesylka>();
            foreach (IDictionary<string, object> row in Rows)
            {
                var przesylka = new Przesylka();
                przesylka.IdPrzesylki = GetAttributeFromRow<string>(row, "ID_PRZESYLKI");
                przesylka.Nazwa = GetAttributeFromRow<string>(row, "NAZWA");
                przesylka.Rozmiar = GetAttributeFromRow<long>(row, "ROZMIAR");
                przesylka.Wersja = GetAttributeFromRow<string>(row, "WERSJA");
                przesylka.Status = GetAttributeFromRow<string>(row, "STATUS");
                przesylki.Add(przesylka);
            }

            return przesylki;
        }

        [Obsolete("Lepiej użyć metody z Kolex2_Klient: ZapiszPlik")]
        public Plik PobierzPlik()
        {
            // Only a packet with exactly one row yields a Plik; zero or several rows give null.
            // Keys must match the metadata attrname exactly, including the mixed case used below.
            if (Rows.Count == 1)
            {
                var row = Rows[0];
                return new Plik
                {
                    IdPliku = GetAttributeFromRow<string>(row, "ID_PLIKU"),
                    IdPrzesylki = GetAttributeFromRow<string>(row, "id_przesylki"),
                    Zawartosc = GetAttributeFromRow<string>(row, "PLIK"),
                    Nazwa = GetAttributeFromRow<string>(row, "NAZWA"),
                    Rozmiar = GetAttributeFromRow<long>(row, "rozmiar"),
                    Wersja = GetAttributeFromRow<string>(row, "wersja")
                };
            }

            return null;
        }

        /// <summary>
        /// Same mapping pattern as PobierzPrzesylki, producing listing entries that carry no
        /// content.
        /// </summary>
        public IList<PlikLista> PobierzListePlikow()
        {
            IList<PlikLista> pliki = new List<PlikLista>();
            foreach (IDictionary<string, object> row in Rows)
            {
                var plik = new PlikLista();
                plik.IdPliku = GetAttributeFromRow<string>(row, "ID_PLIKU");
                plik.IdPrzesylki = GetAttributeFromRow<string>(row, "ID_PRZESYLKI");
                plik.Nazwa = GetAttributeFromRow<string>(row, "NAZWA");
                plik.Rozmiar = GetAttributeFromRow<long>(row, "ROZMIAR");
                plik.Wersja = GetAttributeFromRow<string>(row, "WERSJA");
                pliki.Add(plik);
            }

            return pliki;
        }

        /// <summary>
        /// Rows is created in the constructor, so only Fields can be null here.
        /// </summary>
        public void Dispose()
        {
            Rows.Clear();
            if (Fields != null)
            {
                Fields.Clear();
            }
        }
    }
}
