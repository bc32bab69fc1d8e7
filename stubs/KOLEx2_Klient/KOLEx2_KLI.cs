// Stand-in for KOLEx2_Klient, the COM interop of the Kolex program's client (class KOLEx2_KLI,
// CLSID 827DE399-184F-416F-8B03-7080F9428D1E), with only the members the AutoUpdater Kolex modules
// call. Each Host is a folder under KOLEX_DIR (default: <temp>/KOLEx2_Klient): a host whose folder
// is missing cannot be reached. In it: Konfiguracja.xml (installations), Instalacje.txt (generated
// installation ids), Przesylki/<id>/Przesylka.xml with Przesylki/<id>/<file id>/<file> (packages and
// their files), Wymiany.log (exchanges). Answers are DATAPACKET XML; a nonzero code means an error.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;

namespace KOLEx2_Klient
{
    public interface IKOLEx2_KLI
    {
        string Host { get; set; }
        string Instalacja { get; set; }
        int PobierzWersje(out int wersjaBazy, out int wersjaDll, out string szczegoly);
        int Konfiguracja(string xml, out string result);
        int DodajPrzesylke(string xml, out string result);
        int ListaPrzesylek(string xml, out string result);
        int ListaPlikow(string xml, out string result);
        int PobierzPlik(string xml, out string result);
        int ZapiszPlik(string xml, out string result);
        int StatusPrzesylki(string xml, out string result);
        int Wymiana(string xml, out string result);
        int GeneratorInstalacji(string xml, out string result);
    }

    [ComVisible(true), Guid("827DE399-184F-416F-8B03-7080F9428D1E"), ClassInterface(ClassInterfaceType.None)]
    public class KOLEx2_KLI : IKOLEx2_KLI
    {
        private const string Deklaracja = "<?xml version=\"1.0\" encoding=\"windows-1250\"?>";

        public string Host { get; set; }
        public string Instalacja { get; set; }

        private string Folder => Path.Combine(Environment.GetEnvironmentVariable("KOLEX_DIR") ?? Path.Combine(Path.GetTempPath(), "KOLEx2_Klient"), Host ?? "localhost");
        private string Przesylki => Path.Combine(Folder, "Przesylki");

        public int PobierzWersje(out int wersjaBazy, out int wersjaDll, out string szczegoly)
        {
            wersjaBazy = 0;
            wersjaDll = GetType().Assembly.GetName().Version.Major;
            if (!Directory.Exists(Folder))
            {
                szczegoly = $"Brak połączenia z serwerem {Host}";
                return -1;
            }
            var plik = Path.Combine(Folder, "Wersja.txt");
            if (File.Exists(plik)) int.TryParse(File.ReadAllText(plik).Trim(), out wersjaBazy);
            szczegoly = Folder;
            return 0;
        }

        public int Konfiguracja(string xml, out string result) => Wykonaj(xml, out result, zadanie =>
        {
            var plik = Path.Combine(Folder, "Konfiguracja.xml");
            // An empty Konfiguracja reads the configuration, a filled one replaces it (kept in the
            // encoding its declaration names).
            if (zadanie.HasElements) File.WriteAllText(plik, xml, Encoding.GetEncoding(1250));
            return File.Exists(plik) ? File.ReadAllText(plik, Encoding.GetEncoding(1250)) : Deklaracja + "<Konfiguracja><Instalacje /></Konfiguracja>";
        });

        public int GeneratorInstalacji(string xml, out string result) => Wykonaj(xml, out result, zadanie =>
        {
            var plik = Path.Combine(Folder, "Instalacje.txt");
            var klucz = $";{zadanie.Element("Punkt")?.Value};{zadanie.Element("NIP")?.Value};{zadanie.Element("IdAplikacji")?.Value}";
            // The same point, NIP and application get the installation generated for them before.
            var znana = File.Exists(plik) ? File.ReadAllLines(plik).FirstOrDefault(l => l.EndsWith(klucz, StringComparison.OrdinalIgnoreCase)) : null;
            if (znana != null) return znana.Substring(0, znana.Length - klucz.Length);
            var id = Guid.NewGuid().ToString("B").ToUpper();
            File.AppendAllLines(plik, new[] { id + klucz });
            return id;
        });

        public int DodajPrzesylke(string xml, out string result) => Wykonaj(xml, out result, zadanie =>
        {
            var id = Guid.NewGuid().ToString("B").ToUpper();
            var folder = Path.Combine(Przesylki, id);
            foreach (var nazwa in zadanie.Descendants("Plik").Select(p => p.Element("Nazwa").Value))
            {
                var folderPliku = Directory.CreateDirectory(Path.Combine(folder, Guid.NewGuid().ToString("B").ToUpper())).FullName;
                File.Copy(nazwa, Path.Combine(folderPliku, Path.GetFileName(nazwa)));
            }
            zadanie.Element("Pliki")?.Remove();
            zadanie.Name = "Przesylka";
            zadanie.Add(new XElement("IdPrzesylki", id), new XElement("Status", "DOW"));
            Directory.CreateDirectory(folder);
            zadanie.Save(Path.Combine(folder, "Przesylka.xml"));
            return id;
        });

        public int ListaPrzesylek(string xml, out string result) => Wykonaj(xml, out result, zadanie =>
            DataPacket(new[] { "ID_PRZESYLKI", "NAZWA", "ROZMIAR", "WERSJA", "STATUS" },
                Znajdz(zadanie).Select(p => new object[] { Pole(p, "IdPrzesylki"), Pole(p, "Nazwa"),
                    Pliki(p).Sum(f => f.Length), Pole(p, "Wersja"), Pole(p, "Status") })));

        public int ListaPlikow(string xml, out string result) => Wykonaj(xml, out result, zadanie =>
            DataPacket(new[] { "ID_PLIKU", "ID_PRZESYLKI", "NAZWA", "ROZMIAR", "WERSJA" },
                Znajdz(zadanie).SelectMany(p => Pliki(p).Select(f => new object[] { f.Directory.Name, Pole(p, "IdPrzesylki"),
                    f.Name, f.Length, Pole(p, "Wersja") }))));

        public int PobierzPlik(string xml, out string result) => Wykonaj(xml, out result, zadanie =>
        {
            var f = Plik(zadanie);
            var p = XElement.Load(Path.Combine(f.Directory.Parent.FullName, "Przesylka.xml"));
            return DataPacket(new[] { "ID_PLIKU", "id_przesylki", "PLIK", "NAZWA", "rozmiar", "wersja" },
                new[] { new object[] { f.Directory.Name, Pole(p, "IdPrzesylki"), Convert.ToBase64String(File.ReadAllBytes(f.FullName)),
                    f.Name, f.Length, Pole(p, "Wersja") } });
        });

        public int ZapiszPlik(string xml, out string result) => Wykonaj(xml, out result, zadanie =>
        {
            var f = Plik(zadanie);
            var cel = Path.Combine(zadanie.Element("Sciezka").Value, f.Name);
            f.CopyTo(cel, true);
            return cel;
        });

        public int StatusPrzesylki(string xml, out string result) => Wykonaj(xml, out result, zadanie =>
        {
            var plik = Path.Combine(Przesylki, zadanie.Element("IdPrzesylki").Value, "Przesylka.xml");
            if (!File.Exists(plik)) throw new ArgumentException($"Nie znaleziono przesyłki {zadanie.Element("IdPrzesylki").Value}");
            var p = XElement.Load(plik);
            p.SetElementValue("Status", zadanie.Element("Status").Value);
            p.Save(plik);
            return "";
        });

        public int Wymiana(string xml, out string result) => Wykonaj(xml, out result, zadanie =>
        {
            var id = zadanie.Element("IdInstalacji")?.Value;
            var konfiguracja = Path.Combine(Folder, "Konfiguracja.xml");
            // Only an installation added to the configuration takes part in an exchange.
            if (!File.Exists(konfiguracja) || !Guid.TryParse(id, out var guid)
                || !XElement.Load(konfiguracja).Descendants("IdInstalacji").Any(i => Guid.TryParse(i.Value, out var g) && g == guid))
                throw new ArgumentException($"Instalacja {id} nie jest skonfigurowana");
            var liczba = Znajdz(new XElement("Przesylka", new XElement("IdInstalacji", id))).Count();
            var wpis = $"{DateTime.Now:s} {id} {zadanie.Element("Typ")?.Value} automat={zadanie.Element("Automat")?.Value} przesylek={liczba}";
            File.AppendAllLines(Path.Combine(Folder, "Wymiany.log"), new[] { wpis });
            return wpis;
        });

        /// <summary>
        /// Parses the request, runs it against a reachable host and returns 0 with the answer, or -1
        /// with the error text.
        /// </summary>
        private int Wykonaj(string xml, out string result, Func<XElement, string> dzialanie)
        {
            try
            {
                if (!Directory.Exists(Folder)) throw new IOException($"Brak połączenia z serwerem {Host}");
                result = dzialanie(XElement.Parse(xml));
                return 0;
            }
            catch (Exception e)
            {
                result = e.Message;
                return -1;
            }
        }

        /// <summary>
        /// The packages whose stored fields equal every filled field of the request that they hold.
        /// </summary>
        private XElement[] Znajdz(XElement zadanie)
        {
            if (!Directory.Exists(Przesylki)) return new XElement[0];
            return Directory.GetFiles(Przesylki, "Przesylka.xml", SearchOption.AllDirectories).Select(XElement.Load)
                .Where(p => zadanie.Elements().All(e => e.Value == "" || p.Element(e.Name.LocalName) == null
                    || string.Equals(p.Element(e.Name.LocalName).Value, e.Value, StringComparison.OrdinalIgnoreCase))).ToArray();
        }

        private FileInfo[] Pliki(XElement przesylka) =>
            new DirectoryInfo(Path.Combine(Przesylki, Pole(przesylka, "IdPrzesylki"))).GetDirectories().SelectMany(d => d.GetFiles()).ToArray();

        private FileInfo Plik(XElement zadanie)
        {
            var id = zadanie.Element("IdPliku").Value;
            var folder = Directory.Exists(Przesylki) ? Directory.GetDirectories(Przesylki, id, SearchOption.AllDirectories).FirstOrDefault() : null;
            if (folder == null) throw new ArgumentException($"Nie znaleziono pliku {id}");
            return new DirectoryInfo(folder).GetFiles().Single();
        }

        private static string Pole(XElement przesylka, string nazwa) => przesylka.Element(nazwa)?.Value ?? "";

        private static string DataPacket(string[] pola, System.Collections.Generic.IEnumerable<object[]> wiersze) =>
            new XElement("DATAPACKET", new XAttribute("Version", "2.0"),
                new XElement("METADATA", new XElement("FIELDS", pola.Select(p => new XElement("FIELD", new XAttribute("attrname", p),
                    new XAttribute("fieldtype", p == "ROZMIAR" || p == "rozmiar" ? "i8" : "string"))))),
                new XElement("ROWDATA", wiersze.Select(w => new XElement("ROW", pola.Select((p, i) => new XAttribute(p, w[i])))))).ToString();
    }
}
