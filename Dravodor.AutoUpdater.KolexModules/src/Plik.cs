/*
 * Plik holds one fetched file with base64 content in Zawartosc, while PlikLista is a listing entry
 * without content. DataPacket's mapping methods never fill CRC, and Rozmiar is converted from text
 * to long.
 */
namespace Dravodor.AutoUpdater.KolexModules
{
    public class Plik
    {
        public string IdPliku { get; set; }
        public string IdPrzesylki { get; set; }
        public string Zawartosc { get; set; }
        public string Nazwa { get; set; }
        public string CRC { get; set; }
        public string Wersja { get; set; }
        public long Rozmiar { get; set; }
    }

    public class PlikLista
    {
        public string IdPliku { get; set; }
        public string IdPrzesylki { get; set; }
        public string Nazwa { get; set; }
        public string CRC { get; set; }
        public string Wersja { get; set; }
        public long Rozmiar { get; set; }
    }
}
