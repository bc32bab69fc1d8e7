using System;
using System.Collections.Generic;

namespace Dravodor.KursyWalutNBP.Services
{
    public interface IKursyWalutService
    {
        TabelaKursowDTO PobierzKursyNaDzien(TypTabeliKursuNBP tabela, DateTime data);

        TabelaKursowDTO PobierzKursyNaDzien(TypTabeliKursuNBP tabela, DateTime data, ICollection<string> kodyWalut);

        /// <summary>
        /// Zwraca tabele kursów dla danego zakresu w przedziale nie dłuższym niż 93 dni.
        /// </summary>
        /// <param name="tabela">Rodzaj tabeli, np. A.</param>
        /// <param name="dataOd">Data początku okresu w formacie rrrr-mm-dd.</param>
        /// <param name="dataDo">Data końca okresu w formacie rrrr-mm-dd.</param>
        ICollection<TabelaKursowDTO> PobierzKursyDlaZakresuCzasowego(TypTabeliKursuNBP tabela, DateTime dataOd, DateTime dataDo);

        /// <summary>
        /// Filters every table by the given codes; unlike the single-day overload it never throws
        /// when a table ends up with no rates.
        /// </summary>
        ICollection<TabelaKursowDTO> PobierzKursyDlaZakresuCzasowego(TypTabeliKursuNBP tabela, DateTime dataOd, DateTime dataDo, ICollection<string> kodyWalut);
    }
}
