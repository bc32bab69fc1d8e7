/*
 * Fetches NBP exchange-rate tables over HTTP, either for one day or for a date range, and
 * deserializes them into TabelaKursowDTO objects. Each fetch creates and disposes its own
 * HttpClient and blocks on the async calls with Result. It reads the JSON array only on a success
 * status, then hands the response to ThrowExceptionOnUnsuccessfulHttpResponse, which turns known
 * error statuses into the library's exceptions. The overloads taking currency codes call the plain
 * fetch first and then cut each table's Kursy down to the requested codes.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;

namespace Dravodor.KursyWalutNBP.Services
{
    public class KursyWalutService : IKursyWalutService
    {
        private readonly string baseUri;

        public KursyWalutService()
        {
            baseUri = Constants.BaseUri;
        }

        /// <summary>
        /// The address prefixes every request path, and the format adds a slash after it, so a
        /// trailing slash here would produce a double slash.
        /// </summary>
        public KursyWalutService(string baseUri)
        {
            this.baseUri = baseUri;
        }

        public TabelaKursowDTO PobierzKursyNaDzien(TypTabeliKursuNBP tabela, DateTime data)
        {
            TabelaKursowDTO tabelaOdpowiedzi = null;

            using (HttpClient httpClient = HttpClientFactory.Create(baseUri))
            {
                // With table A the path is {baseUri}/api/exchangerates/tables/A/{yyyy-MM-dd}/.
                string uriWywolania = string.Format("{0}/api/exchangerates/tables/{1}/{2}/", baseUri, tabela.ToString(), data.ToString(Constants.NBPDateFormat));

                HttpResponseMessage response = httpClient.GetAsync(uriWywolania).Result;

                if (response.IsSuccessStatusCode)
                {
                    //Zwrócona wartość jest siłą rzeczy tylko jedną tabelą.
                    tabelaOdpowiedzi = JsonConvert.DeserializeObject<ICollection<TabelaKursowDTO>>(response.Content.ReadAsStringAsync().Result)
                        .FirstOrDefault();
                }

                // This runs after the success branch and does nothing on success. On failure it
                // throws for the 93-day message, a 400 or a 404. Any other error status lets the
                // method return null.
                ThrowExceptionOnUnsuccessfulHttpResponse(response);
            }

            return tabelaOdpowiedzi;
        }

        public TabelaKursowDTO PobierzKursyNaDzien(TypTabeliKursuNBP tabela, DateTime data, ICollection<string> kodyWalut)
        {
            // A null result means an error status that was not mapped to an exception, and it is
            // passed on as null.
            TabelaKursowDTO tabelaKursow = PobierzKursyNaDzien(tabela, data);

            if (tabelaKursow == null)
            {
                return null;
            }

            IEnumerable<KursWalutyDTO> kursyNaDzien = tabelaKursow.Kursy.Where(k => kodyWalut.Contains(k.KodWaluty));

            // Unlike the range overload, a day with no matching code throws instead of returning a
            // table with no rates.
            if (kursyNaDzien.Count() == 0)
            {
                throw new BrakDanychException(string.Format("Kurs dla waluty {0} w tabeli {1} na dzień {2} nie istnieje.", string.Join(",", kodyWalut), tabela, data.ToString(Constants.NBPDateFormat)));
            }

            // This changes the fetched table object itself, replacing its rate list with the
            // filtered copy.
            tabelaKursow.Kursy = kursyNaDzien.ToList();

            return tabelaKursow;
        }

        public ICollection<TabelaKursowDTO> PobierzKursyDlaZakresuCzasowego(TypTabeliKursuNBP tabela, DateTime dataOd, DateTime dataDo)
        {
            ICollection<TabelaKursowDTO> tabelaOdpowiedzi = null;

            using (HttpClient httpClient = HttpClientFactory.Create(baseUri))
            {
                string uriWywolania = string.Format("{0}/api/exchangerates/tables/{1}/{2}/{3}/", baseUri, tabela.ToString(), dataOd.ToString(Constants.NBPDateFormat), dataDo.ToString(Constants.NBPDateFormat));

                HttpResponseMessage response = httpClient.GetAsync(uriWywolania).Result;

                if (response.IsSuccessStatusCode)
                {
                    tabelaOdpowiedzi = JsonConvert.DeserializeObject<ICollection<TabelaKursowDTO>>(response.Content.ReadAsStringAsync().Result);
                }

                ThrowExceptionOnUnsuccessfulHttpResponse(response);
            }

            return tabelaOdpowiedzi;
        }

        public ICollection<TabelaKursowDTO> PobierzKursyDlaZakresuCzasowego(TypTabeliKursuNBP tabela, DateTime dataOd, DateTime dataDo, ICollection<string> kodyWalut)
        {
            ICollection<TabelaKursowDTO> tabelaKursow = PobierzKursyDlaZakresuCzasowego(tabela, dataOd, dataDo);

            if (tabelaKursow == null)
            {
                return null;
            }

            // A table with no matching codes keeps an empty Kursy list, and nothing is thrown
            // here.
            foreach (TabelaKursowDTO tabelaKursowDTO in tabelaKursow)
            {
                IEnumerable<KursWalutyDTO> kursyNaDzien = tabelaKursowDTO.Kursy.Where(k => kodyWalut.Contains(k.KodWaluty));
                tabelaKursowDTO.Kursy = kursyNaDzien.ToList();
            }

            return tabelaKursow;
        }

        private void ThrowExceptionOnUnsuccessfulHttpResponse(HttpResponseMessage response)
        {
            // The same text is searched for in the error body and reused as the exception message.
            string bladDataLimit = "Przekroczony limit 93 dni.";

            if (response == null)
            {
                return;
            }

            if (!response.IsSuccessStatusCode)
            {
                var responseContent = response.Content.ReadAsStringAsync().Result;

                // The 93-day message is checked before the status codes, so it wins even on a 400
                // response.
                if (!String.IsNullOrEmpty(responseContent) && responseContent.Contains(bladDataLimit))
                {
                    throw new NieprawidloweZapytanieException(bladDataLimit);
                }
                else if (response.StatusCode == HttpStatusCode.BadRequest)
                {
                    throw new NieprawidloweZapytanieException("Nieprawidłowo sformułowane zapytanie.");
                }
                else if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    throw new BrakDanychException("Brak danych NBP dla prawidłowo określonego zakresu czasowego.");
                }
            }
        }
    }
}
