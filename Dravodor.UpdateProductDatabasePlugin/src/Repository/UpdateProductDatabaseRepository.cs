/*
 * Runs the plugin's stored procedures over ADO.NET. Two methods read product XML from one export
 * procedure through an XML output parameter, and one method passes three XML inputs to an import
 * procedure. Every method opens its own connection from the stored connection string and disposes
 * of it before returning, so calls share no state besides that string. Failures are not caught
 * here: SQL and timeout exceptions reach the caller, where the plugin's retry policies handle
 * them.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace Dravodor.UpdateProductDatabasePlugin.Repository
{
    public class UpdateProductDatabaseRepository : IUpdateProductDatabaseRepository
    {
        #region Properties

        /// <summary>
        /// The only state the repository keeps; each method builds a fresh SqlConnection from it.
        /// </summary>
        private readonly string connectionString;

        #endregion

        #region Constructor

        public UpdateProductDatabaseRepository(string connectionString)
        {
            this.connectionString = connectionString;
        }

        #endregion

        #region Methods
        /// <summary>
        /// Calls the export procedure with only the XML output parameter; a DBNull output becomes
        /// null.
        /// </summary>
        public ProductDTO GetProductXml(int timeout)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();

                using (SqlCommand command = new SqlCommand("dbo.CBT_IHURT_TOWARY_ZWROC_XML", connection))
                {
                    // The timeout is in seconds. The plugin passes GetBarcodesFromDBTimeout, which
                    // defaults to 300, and a value of 0 means no limit.
                    command.CommandTimeout = timeout;

                    command.CommandType = CommandType.StoredProcedure;

                    // Only the output parameter is sent here. GetProductXmlDifferential calls the
                    // same procedure and differs only by also sending @TRYB_WYMIANY.
                    SqlParameter xmlOutParameter = new SqlParameter("@XML_TOWARY", SqlDbType.Xml);
                    xmlOutParameter.Direction = ParameterDirection.Output;

                    command.Parameters.Add(xmlOutParameter);

                    command.ExecuteNonQuery();

                    connection.Close();

                    // IsSuccess is true on every path that returns, so a failed call shows up only
                    // as an exception from Open or ExecuteNonQuery.
                    return new ProductDTO() { IsSuccess = true, Xml = xmlOutParameter.Value == DBNull.Value ? null : xmlOutParameter.Value?.ToString() };
                }
            }
        }

        /// <summary>
        /// Runs the same export as GetProductXml plus an integer exchange-mode input, and maps the
        /// result from DBNull to null in the same way.
        /// </summary>
        public ProductDTO GetProductXmlDifferential(int timeout)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();

                using (SqlCommand command = new SqlCommand("dbo.CBT_IHURT_TOWARY_ZWROC_XML", connection))
                {
                    command.CommandTimeout = timeout;

                    command.CommandType = CommandType.StoredProcedure;

                    SqlParameter xmlOutParameter = new SqlParameter("@XML_TOWARY", SqlDbType.Xml);
                    xmlOutParameter.Direction = ParameterDirection.Output;

                    command.Parameters.Add(xmlOutParameter);

                    // Its direction defaults to Input.
                    SqlParameter exchangeModeParameter = new SqlParameter("@TRYB_WYMIANY", SqlDbType.Int);
                    // This value is fixed here and is not taken from any plugin parameter.
                    exchangeModeParameter.Value = 2;

                    command.Parameters.Add(exchangeModeParameter);

                    command.ExecuteNonQuery();

                    connection.Close();

                    return new ProductDTO()
                    {
                        IsSuccess = true,
                        Xml = xmlOutParameter.Value == DBNull.Value ? null : xmlOutParameter.Value?.ToString()
                    };
                }
            }
        }

        public bool HurtImport(DTO.HurtImportDTO dto, int timeout)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();

                using (SqlCommand command = new SqlCommand("dbo.CBT_IHURT_IMPORT", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;
                    // The timeout is in seconds and comes from ImportToDbTimeout, which defaults
                    // to 600.
                    command.CommandTimeout = timeout;

                    SqlParameter towaryXmlParameter = new SqlParameter("@XML_TOWARY", SqlDbType.Xml);
                    towaryXmlParameter.Direction = ParameterDirection.Input;

                    SqlParameter towaryKlasyXmlParameter = new SqlParameter("@XML_TOWARY_KLASY", SqlDbType.Xml);
                    towaryKlasyXmlParameter.Direction = ParameterDirection.Input;

                    SqlParameter klasyfikacjeXmlParameter = new SqlParameter("@XML_KLASYFIKACJE", SqlDbType.Xml);
                    klasyfikacjeXmlParameter.Direction = ParameterDirection.Input;

                    towaryXmlParameter.Value = dto.Towary;
                    towaryKlasyXmlParameter.Value = dto.TowaryKlasy;
                    klasyfikacjeXmlParameter.Value = dto.Klasyfikacje;

                    command.Parameters.Add(towaryXmlParameter);
                    command.Parameters.Add(towaryKlasyXmlParameter);
                    command.Parameters.Add(klasyfikacjeXmlParameter);

                    command.ExecuteNonQuery();

                    connection.Close();

                    // Returns true whenever ExecuteNonQuery completes; any failure leaves as an
                    // exception, which importRetryPolicy then handles.
                    return true;
                }
            }
        }

        #endregion
    }
}
