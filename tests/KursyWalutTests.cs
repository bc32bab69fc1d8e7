using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Dravodor.KursyWalutNBP;
using Dravodor.KursyWalutNBP.Services;
using Xunit;

namespace Dravodor.Tests
{
    /// <summary>The NBP stand-in (stubs/Nbp) on a free local port, serving its sample tables (January 2024).</summary>
    public sealed class NbpFixture : IDisposable
    {
        readonly HttpListener listener;
        public readonly KursyWalutService Service;

        public NbpFixture()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener = Nbp.NbpServer.Start(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "nbpdata"));
            Service = new KursyWalutService("http://127.0.0.1:" + port);
        }

        public void Dispose() => listener.Close();
    }

    public class KursyWalutTests : IClassFixture<NbpFixture>
    {
        readonly KursyWalutService service;
        public KursyWalutTests(NbpFixture nbp) => service = nbp.Service;

        /// <summary>
        /// DateTime.Parse reads the ISO strings used throughout.
        /// </summary>
        static DateTime D(string s) => DateTime.Parse(s);

        [Fact]
        public void PobierzKursyNaDzien_reads_the_days_table()
        {
            var table = service.PobierzKursyNaDzien(TypTabeliKursuNBP.A, D("2024-01-03"));

            Assert.Equal("002/A/NBP/2024", table.Numer);
            Assert.Equal(D("2024-01-03"), table.DataPublikacji);
            // The codes come back in the table's own order.
            Assert.Equal(new[] { "USD", "EUR", "CHF", "GBP" }, table.Kursy.Select(k => k.KodWaluty));
            Assert.Equal(3.9511m, table.Kursy.First().KursSredni);
        }

        [Fact]
        public void PobierzKursyNaDzien_with_codes_keeps_only_those_currencies()
        {
            var table = service.PobierzKursyNaDzien(TypTabeliKursuNBP.A, D("2024-01-03"), new[] { "EUR", "USD" });

            // The codes are asked for as EUR, USD, but the result keeps the table's order.
            Assert.Equal(new[] { "USD", "EUR" }, table.Kursy.Select(k => k.KodWaluty));
        }

        [Fact]
        public void PobierzKursyDlaZakresuCzasowego_reads_every_table_of_the_range()
        {
            // A week's range returns one table per publication day in it, four here.
            var tables = service.PobierzKursyDlaZakresuCzasowego(TypTabeliKursuNBP.C, D("2024-01-01"), D("2024-01-07"));

            Assert.Equal(new[] { 2, 3, 4, 5 }, tables.Select(t => t.DataPublikacji.Day));
            var first = tables.First();
            // The quotation date of a C table is earlier than its publication date.
            Assert.Equal(D("2023-12-29"), first.DataNotowania);
            Assert.Equal(3.9038m, first.Kursy.First().KursKupna);
            Assert.Equal(3.9826m, first.Kursy.First().KursSprzedazy);
        }

        [Fact]
        public void PobierzKursyDlaZakresuCzasowego_with_codes_keeps_tables_left_empty()
        {
            // JPY is absent from these tables, so only the GBP rate remains in each.
            var tables = service.PobierzKursyDlaZakresuCzasowego(TypTabeliKursuNBP.A, D("2024-01-02"), D("2024-01-05"), new[] { "GBP", "JPY" });

            Assert.Equal(4, tables.Count);
            Assert.All(tables, t => Assert.Equal("GBP", Assert.Single(t.Kursy).KodWaluty));
            // A range table holding none of the codes is still returned, with an empty rate list,
            // whereas a single day with no match throws.
            Assert.Empty(Assert.Single(service.PobierzKursyDlaZakresuCzasowego(TypTabeliKursuNBP.B, D("2024-01-01"), D("2024-01-07"), new[] { "USD" })).Kursy);
        }

        [Theory]
        // no table on a Saturday: 404
        [InlineData("2024-01-06", null, null, typeof(BrakDanychException))]
        // the day's table holds none of the codes
        [InlineData("2024-01-03", null, "JPY", typeof(BrakDanychException))]
        // no table in the range: 404
        [InlineData("2023-12-23", "2023-12-26", null, typeof(BrakDanychException))]
        // more than 93 days: 400 with the limit message
        [InlineData("2024-01-01", "2024-06-30", null, typeof(NieprawidloweZapytanieException))]
        public void Errors_become_the_services_exceptions(string from, string to, string codes, Type expected)
        {
            Action call;
            // The filled arguments choose the call: a range when to is given, a day with codes
            // when codes are given, or else a plain day.
            if (to != null)
                call = () => service.PobierzKursyDlaZakresuCzasowego(TypTabeliKursuNBP.A, D(from), D(to));
            else if (codes != null)
                call = () => service.PobierzKursyNaDzien(TypTabeliKursuNBP.A, D(from), codes.Split(','));
            else
                call = () => service.PobierzKursyNaDzien(TypTabeliKursuNBP.A, D(from));

            // Record.Exception catches what the call throws, and IsType requires that exact type,
            // not a subclass.
            Assert.IsType(expected, Record.Exception(call));
        }
    }
}
