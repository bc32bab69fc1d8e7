/*
 * Sales export task: it supplies the SPRZ code, which GetXmlTaskBase maps to
 * IE_MHD_WYDANIA_Z_MAGAZYNU for a central and to IE_MHD_SPRZEDAZ otherwise, and the parameters for
 * one day.
 */
using Dravodor.VarastoStore.PluginInterface;
using System;
using System.Data.SqlClient;

namespace Dravodor.VarastoStore.ExporterPlugins.Tasks
{
    internal class SprzedazGetXmlTask : GetXmlTaskBase
    {
        public SprzedazGetXmlTask(IVarastoPluginV5 plugin, IVarastoHost host, DatabaseSettings databaseSettings, DateTime dataDanych) : base(plugin, host, databaseSettings, dataDanych)
        {
        }
        public override string TypDanych => "SPRZ";

        protected override void SetupParameters(SqlCommand command)
        {
            if (command == null) throw new ArgumentNullException(nameof(command));
            // The constructor takes a non-null DateTime, so dataDanych always has a value here and
            // .Value does not throw.
            command.Parameters.Add(new SqlParameter("@DZIEN", this.dataDanych.Value));
            command.Parameters.Add(new SqlParameter("@LISTA_REJESTROW", this.databaseSettings.ListaRejestrow));
            command.Parameters.Add(new SqlParameter("@LISTA_MAGAZYNOW", this.databaseSettings.ListaMagazynow));
            command.Parameters.Add(new SqlParameter("@ID_PS", databaseSettings.IdPs));
            command.Parameters.Add(new SqlParameter("@NAZWA_PS", databaseSettings.NazwaPs));
            // A null location is sent as an empty string.
            command.Parameters.Add(new SqlParameter("@LOKALIZACJA", databaseSettings.Lokalizacja ?? string.Empty));
            // If the procedure rejects this parameter, ExecuteReaderAsync calls it again without
            // it.
            command.Parameters.Add(new SqlParameter("@CZY_ICONN", 1));
        }
    }
}
