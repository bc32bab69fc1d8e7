using System;
using System.Collections.Generic;
using System.Linq;
using Dravodor.KursyWalutNBP;
using Dravodor.KursyWalutNBP.Services;
using Renvovex.Computus.Core;

namespace Examples
{
    /// <summary>Runs 019 against the NBP web API at args[0] (the stand-in), then 020.</summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var service = new KursyWalutService(args.Length > 0 ? args[0] : "http://127.0.0.1:8098");
            var day = new DateTime(2024, 1, 3);

            Console.WriteLine("-- NBP table A for 2024-01-03");
            Print(service.PobierzKursyNaDzien(TypTabeliKursuNBP.A, day));
            Console.WriteLine("-- the same day, USD and EUR only");
            // Only the codes listed are asked for, here USD and EUR.
            Print(service.PobierzKursyNaDzien(TypTabeliKursuNBP.A, day, new List<string> { "USD", "EUR" }));
            Console.WriteLine("-- table C from 2024-01-01 to 2024-01-07");
            foreach (var table in service.PobierzKursyDlaZakresuCzasowego(TypTabeliKursuNBP.C, new DateTime(2024, 1, 1), new DateTime(2024, 1, 7)))
                Print(table);
            Console.WriteLine("-- table A for Saturday 2024-01-06");
            // Try prints either "no error" or the exception's type name and message, so Main goes
            // on in both cases.
            Try(() => service.PobierzKursyNaDzien(TypTabeliKursuNBP.A, new DateTime(2024, 1, 6)));
            Console.WriteLine("-- table A from 2024-01-01 to 2024-06-30");
            // The returned tables are not printed; only whether the call threw is shown.
            Try(() => service.PobierzKursyDlaZakresuCzasowego(TypTabeliKursuNBP.A, new DateTime(2024, 1, 1), new DateTime(2024, 6, 30)));

            Console.WriteLine("-- Easter Sunday");
            foreach (var year in new[] { 2000, 2019, 2024, 2025, 2026 })
                Console.WriteLine("{0}: {1:yyyy-MM-dd}", year, Computus.GetEasterDate(year));
        }

        static void Print(TabelaKursowDTO table)
        {
            // Each rate prints its mid rate when KursSredni has a value, else buy and sell joined
            // by a slash. A rate with buy 3.9 and sell 4.0 and no mid rate prints as "USD
            // 3.9/4.0".
            Console.WriteLine("{0} {1} {2:yyyy-MM-dd}: {3}", table.Typ, table.Numer, table.DataPublikacji,
                string.Join(", ", table.Kursy.Select(k => string.Format("{0} {1}", k.KodWaluty,
                    k.KursSredni.HasValue ? k.KursSredni.ToString() : k.KursKupna + "/" + k.KursSprzedazy))));
        }

        static void Try(Action call)
        {
            try { call(); Console.WriteLine("no error"); }
            catch (Exception ex) { Console.WriteLine("{0}: {1}", ex.GetType().Name, ex.Message); }
        }
    }
}
