/*
 * Price export task: it supplies the CE code, which GetXmlTaskBase maps to IE_MHD_CENY, and the
 * parameters for that procedure.
 */
using Dravodor.VarastoStore.PluginInterface;
using System;
using System.Data.SqlClient;

namespace Dravodor.VarastoStore.ExporterPlugins.Tasks
{
    internal class CenyGetXmlTask : GetXmlTaskBase
    {
        private readonly bool czyCalosciowy;

        public CenyGetXmlTask(IVarastoPluginV5 plugin, IVarastoHost host, DatabaseSettings databaseSettings, bool czyWymusicCenyCalosciowe, DateTime? dataDanych) : base(plugin, host, databaseSettings, dataDanych)
        {
            // A full export is requested when it is forced or when no date is given; the same
            // possibly null date also goes into @PAR_OSTATNIA_DATA_EKSPORTU_CAL.
            this.czyCalosciowy = czyWymusicCenyCalosciowe || !dataDanych.HasValue;
        }
        public override string TypDanych => "CE";
        protected override void SetupParameters(SqlCommand command)
        {
            if (command == null) throw new ArgumentNullException(nameof(command));
            command.Parameters.Add(new SqlParameter("@CZY_CALOSCIOWY", this.czyCalosciowy));
            command.Parameters.Add(new SqlParameter("@ID_PS", databaseSettings.IdPs));
            command.Parameters.Add(new SqlParameter("@NAZWA_PS", databaseSettings.NazwaPs));
            // A null location is sent as an empty string.
            command.Parameters.Add(new SqlParameter("@LOKALIZACJA", databaseSettings.Lokalizacja ?? string.Empty));
            command.Parameters.Add(new SqlParameter("@PAR_OSTATNIA_DATA_EKSPORTU_CAL", dataDanych));
            // If the procedure rejects this parameter, ExecuteReaderAsync calls it again without
            // it.
            command.Parameters.Add(new SqlParameter("@CZY_ICONN", 1));
        }
    }
}
