/*
 * Reads data for one named database instance through the stored procedure dbo.KHS_GH_DANE_ZWROC,
 * whose SEKCJA argument selects the data set. The connection string is resolved once in the
 * constructor, and each method opens and disposes its own connection. GetLoginData and
 * GetLoginDataAsync read the configuration row, while GetWholesaleData pages through stock
 * quantities by timestamp and hands back the next timestamp through an out parameter. Every method
 * logs an exception with the instance name and rethrows it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace Dravodor.VarastoStore.Model.Repository
{
    public class StoreRepository : IStoreRepository, IRepository
    {
        private readonly string connectionString;
        private readonly string instanceName;
        private readonly ILogger logger;

        public StoreRepository(string instanceName, ILogger logger, IDbInstanceProviderService dbInstanceProvider)
        {
            this.instanceName = instanceName;
            this.logger = logger;
            // Resolved once, so later changes in the provider are not seen by this instance.
            this.connectionString = dbInstanceProvider.GetConnectionString(instanceName);
        }

        /// <summary>
        /// Reads only the first row of the KONFIG section by column position: 0 as the string Nip,
        /// 1 as the Guid InstanceId, 2 as the string SellingPointId; no row gives null.
        /// </summary>
        public LoginData GetLoginData()
        {
            try
            {
                using (var conn = new SqlConnection(connectionString))
                {
                    conn.Open();

                    using (var command = new SqlCommand("dbo.KHS_GH_DANE_ZWROC", conn))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("SEKCJA", "KONFIG");

                        var reader = command.ExecuteReader();

                        if (reader.Read())
                        {
                            return new LoginData
                            {
                                Nip = reader.GetString(0),
                                InstanceId = reader.GetGuid(1),
                                SellingPointId = reader.GetString(2),
                            };
                        }
                    }
                }

                return null;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "({InstanceName})Bład w trakcie próby pobrania danych do logowania", instanceName);
                throw;
            }
        }

        /// <summary>
        /// Same query and mapping as GetLoginData, with the cancellation token passed to the open,
        /// execute and read steps.
        /// </summary>
        public async Task<LoginData> GetLoginDataAsync(CancellationToken cancellationToken)
        {
            try
            {
                using (var conn = new SqlConnection(connectionString))
                {
                    await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

                    using (var command = new SqlCommand("dbo.KHS_GH_DANE_ZWROC", conn))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("SEKCJA", "KONFIG");

                        var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);

                        if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                        {
                            return new LoginData
                            {
                                Nip = reader.GetString(0),
                                InstanceId = reader.GetGuid(1),
                                SellingPointId = reader.GetString(2),
                            };
                        }
                    }
                }

                return null;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "({InstanceName})Bład w trakcie próby pobrania danych do logowania", instanceName);
                throw;
            }
        }

        public IList<WholesaleAndClientAppDataDTO> GetWholesaleData(long timestamp, int numberOfRecords, int timeout, out long? newTimestamp)
        {
            newTimestamp = null;

            // Times the query from just after the connection opens until the reader closes,
            // excluding connection setup.
            Stopwatch sw = new Stopwatch();
            List<WholesaleAndClientAppDataDTO> lines = new List<WholesaleAndClientAppDataDTO>();
            Dictionary<string, int> columnOrdinals = new Dictionary<string, int>();

            try
            {
                using (var conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    sw.Start();

                    using (var command = new SqlCommand("dbo.KHS_GH_DANE_ZWROC", conn))
                    {
                        // ADO.NET command timeouts are in seconds.
                        command.CommandTimeout = timeout;
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("SEKCJA", "STAN_MAG");
                        command.Parameters.AddWithValue("TS", timestamp);
                        command.Parameters.AddWithValue("LICZBA_REKORDOW", numberOfRecords);

                        var outputTimestamp = new SqlParameter("@R_TS", SqlDbType.BigInt)
                        {
                            Direction = ParameterDirection.Output
                        };

                        command.Parameters.Add(outputTimestamp);

                        var reader = command.ExecuteReader();
                        // Ordinals are looked up by name once, so column order in the result set
                        // does not matter, but a missing column throws here.
                        columnOrdinals.Add("ID_PS", reader.GetOrdinal("ID_PS"));
                        columnOrdinals.Add("ID_TOWARU", reader.GetOrdinal("ID_TOWARU"));
                        columnOrdinals.Add("ILOSC", reader.GetOrdinal("ILOSC"));
                        columnOrdinals.Add("KOD_KRESKOWY", reader.GetOrdinal("KOD_KRESKOWY"));
                        columnOrdinals.Add("TS", reader.GetOrdinal("TS"));
                        columnOrdinals.Add("SYMBOL_JED", reader.GetOrdinal("SYMBOL_JED"));

                        while (reader.Read())
                        {
                            var newDto = new WholesaleAndClientAppDataDTO
                            {
                                SellingPointId = reader.GetString(columnOrdinals["ID_PS"]),
                                ProductId = reader.GetString(columnOrdinals["ID_TOWARU"]),
                                Quantity = reader.GetDecimal(columnOrdinals["ILOSC"]),
                                Timestamp = reader.GetInt64(columnOrdinals["TS"]),
                                UnitOfMeasure = reader.GetString(columnOrdinals["SYMBOL_JED"]),
                                Barcode = reader.IsDBNull(columnOrdinals["KOD_KRESKOWY"]) ? null : reader.GetString(columnOrdinals["KOD_KRESKOWY"])
                            };
                            lines.Add(newDto);
                        }

                        // SQL Server fills output parameters only after the reader is closed, so
                        // @R_TS must not be read before this line.
                        reader.Close();
                        sw.Stop();

                        logger.Info("({InstnaceName})GetWholesaleData: Query time {ElapsedMs} ms", instanceName, sw.ElapsedMilliseconds);
                        var newTimestampFromSql = 0L;
                        if(lines.Any())
                        {
                            // A DBNull or non-numeric @R_TS fails TryParse and the method returns
                            // null instead of the rows it read.
                            if (outputTimestamp.Value == null || !long.TryParse(outputTimestamp.Value.ToString(), out newTimestampFromSql))
                            {
                                logger.Info("({InstanceName})Niepoprawny format zwroconego timestamp z procedury skladowanej", instanceName);
                                return null;
                            }
                        }

                        // With no rows the parsed value stays 0, so newTimestamp stays null; rows
                        // with @R_TS 1500 set it to 1500.
                        if (newTimestampFromSql != 0)
                        {
                            newTimestamp = newTimestampFromSql;
                        }


                        return lines;
                    }
                }
            }
            catch (System.Exception ex)
            {
                this.logger.Error(ex, "({InstanceName})Błąd w trakcie pobierania danych ilościowych", instanceName);
                throw;
            }
        }
    }
}
