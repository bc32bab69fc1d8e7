/*
 * Shared helpers for the Kolex modules. They serialize requests to Windows-1250 XML without
 * namespace declarations and decide which host to connect to. That choice is cached in the host
 * property "Kolex.DataSource": 0 means not yet probed, 1 means Kolex.Host, 2 means
 * DomainDataSource and 3 means none. Hosts are probed with PobierzWersje. XML is deserialized
 * using the encoding named in its own declaration. Modules call GetKolexProperties before setting
 * the client's Host, because it fills in the host and instance ID.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Dravodor.AutoUpdater.Interface;
using System.Xml.Serialization;
using Dravodor.AutoUpdater.KolexModules.Konfiguracja;
using KOLEx2_Klient;
using System.Runtime.InteropServices;

namespace Dravodor.AutoUpdater.KolexModules
{
    public abstract class KolexModuleAbstract : ModuleAbstract
    {
        protected KolexModuleAbstract()
        {
        }

        /// <summary>
        /// T only picks the serializer type, so obj must be a T. The returned string is indented,
        /// keeps the XML declaration naming the encoding, and is decoded back with the same
        /// Windows-1250 encoding.
        /// </summary>
        protected string Serialize<T>(object obj) where T : class
        {
            var encoding = Encoding.GetEncoding("Windows-1250");
            var settings = new XmlWriterSettings { Indent = true, OmitXmlDeclaration = false, Encoding = encoding };
            var serializer = new XmlSerializer(typeof(T));

            //na poczatku serializatora dajemy swoje namespace - bez nich jest jakis blad po stronie kolex
            var ns = new XmlSerializerNamespaces();
            // An empty prefix mapped to an empty namespace stops XmlSerializer from adding its
            // default xsi and xsd declarations on the root element.
            ns.Add("", "");

            using (var ms = new MemoryStream())
            {
                using (var xmlWriter = XmlWriter.Create(ms, settings))
                {
                    serializer.Serialize(xmlWriter, obj, ns);
                    return encoding.GetString(ms.ToArray());
                }
            }
        }

        /// <summary>
        /// Fills the fields of the passed object in place. A blank InstanceId is taken from the
        /// host property, and a blank Host is chosen from the cached data-source mode.
        /// </summary>
        protected void GetKolexProperties(KolexParametersDTO kolexParameters)
        {
            if (kolexParameters == null)
            {
                kolexParameters = new KolexParametersDTO();
            }

            if (string.IsNullOrWhiteSpace(kolexParameters.InstanceId))
            {
                kolexParameters.InstanceId = Host.GetProperty<string>("Kolex.InstanceId");
            }

            if (!string.IsNullOrWhiteSpace(kolexParameters.Host))
            {
                // An explicit host marks the cached mode as 1 for any later code reading that
                // property.
                this.Host.SetProperty("Kolex.DataSource", 1);
                return;
            }

            var dataSource = Host.GetProperty<int>("Kolex.DataSource");
            if (dataSource == 0)
            {
                var domainDataSource = this.Host.GetProperty<string>("DomainDataSource");
                var kolexHost = this.Host.GetProperty<string>("Kolex.Host");
                // Probing happens only while the cached value is 0. Storing the result means later
                // calls skip the network check.
                dataSource = TestDataSourceConfig(kolexHost, domainDataSource);

                this.Host.SetProperty("Kolex.DataSource", dataSource);

            }

            if (dataSource == 1) // kolex Host
            {
                kolexParameters.Host = Host.GetProperty<string>("Kolex.Host");
            }
            else if (dataSource == 2) // domain datasource
            {
                kolexParameters.Host = this.Host.GetProperty<string>("DomainDataSource");
            }
            else // we can't connect
            {
                // Mode 3 clears Host. Modules then leave the client's default host in place.
                kolexParameters.Host = null;
            }
        }

        /// <summary>
        /// Tries kolexHost first, where null keeps the client's default host, then
        /// domainDataSource. It returns 1 or 2 for the first that answers PobierzWersje with 0, or
        /// 3 when both fail. Each attempt uses its own COM client, released in finally.
        /// </summary>
        private int TestDataSourceConfig(string kolexHost, string domainDataSource)
        {
            var kolex = new KOLEx2_KLI();

            var version = 0;
            var dllVersion = 0;
            var details = "";
            var versionResult = false;

            try
            {
                if (kolexHost != null)
                {
                    kolex.Host = kolexHost;
                }
                this.LogInfo(string.Format("Host ustawiony na: {0}", kolexHost ?? "[null]"));

                var resultPresentConfig = kolex.PobierzWersje(out version, out dllVersion, out details);
                if (resultPresentConfig == 0)
                {
                    this.LogInfo(string.Format("OK: Wersja bazy:{0}, wersja DLL: {1}", version, dllVersion));
                    versionResult = true;
                }
                else
                {
                    this.LogError(
                        string.Format("Kolex PobierzWersje result {0}. Details: {1}",
                        resultPresentConfig, details));
                }
            }
            catch (Exception e)
            {
                this.LogError(string.Format("Kolex Host failed with error: {0}", e.Message));
                versionResult = false;
            }
            finally
            {
                if (Marshal.IsComObject(kolex)) Marshal.ReleaseComObject(kolex);
            }

            if (versionResult) return 1; // Host works

            // Host failed, check for domain object:
            kolex = new KOLEx2_KLI();

            try
            {
                kolex.Host = domainDataSource;
                this.LogInfo(string.Format("Host ustawiony na: {0}", domainDataSource ?? "[null]"));

                var resultPresentConfig = kolex.PobierzWersje(out version, out dllVersion, out details);
                if (resultPresentConfig == 0)
                {
                    this.LogInfo(string.Format("OK: Wersja bazy:{0}, wersja DLL: {1}", version, dllVersion));
                    versionResult = true;
                }
                else
                {
                    this.LogError(
                        string.Format("Kolex PobierzWersje result {0}. Details: {1}",
                        resultPresentConfig, details));
                }

            }
            catch (Exception e)
            {
                this.LogError(string.Format("Kolex DomainDataSource failed with error: {0}", e.Message));
            }
            finally
            {
                if (Marshal.IsComObject(kolex)) Marshal.ReleaseComObject(kolex);
            }

            if (versionResult) return 2; // domain object works

            return 3; // no function mode
        }

        public static object DeserializeXML(Type typ, string xml, string kodowanie = "Windows-1250")
        {
            // For a declaration like version="1.0" encoding="utf-8", splitting on double quotes
            // gives pieces including " encoding=" and "utf-8". The trimmed match picks "utf-8" as
            // kodowanie.
            Match match = Regex.Match(xml, "<?xml.*encoding=.*?>");
            if (match.Success)
            {
                string[] parts = match.Value.Split(new char[] { '"' });
                for (int i = 0; i < parts.Length; i++)
                {
                    if (parts[i].Trim().Equals("encoding="))
                    {
                        kodowanie = parts[i + 1];
                    }
                }
            }

            // The string is turned back into bytes in the declared encoding, so the reader's
            // decoding agrees with the declaration.
            var stream = new MemoryStream(Encoding.GetEncoding(kodowanie).GetBytes(xml));
            var serializer = new XmlSerializer(typ);
            var reader = new XmlTextReader(stream);
            // With no resolver, external resources referenced by the document are not fetched.
            reader.XmlResolver = null;
            try
            {

                return serializer.Deserialize(reader);
            }
            catch
            {
                // Every deserialization failure returns null. The generic overload then yields
                // null for reference types.
                return null;
            }
            finally
            {
                reader.Close();
            }
        }

        public static T DeserializeXML<T>(string xml, string kodowanie = "Windows-1250")
        {
            return (T)DeserializeXML(typeof(T), xml, kodowanie);
        }
    }
}
