/*
 * Exports loyalty-program promotions from a SQL Server database to an HTTP API, one shop at a
 * time. A stored procedure first returns the export settings as XML, which the serializable
 * parameter classes parse into the API address and a list of shops with their keys. For each shop
 * the same procedure is run again to produce that shop's promotion XML, and the XML is posted as a
 * multipart form. Each step runs inside a retry pipeline that the shared base class builds in its
 * constructor. The on-demand plugin first asks the database whether an export is needed, while the
 * plain plugin always exports.
 */
namespace Dravodor.VarastoStore.LoyalityProgramExportPlugins
{
    using Dravodor.VarastoStore.PluginInterface;
    using Polly;
    using Polly.Retry;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Xml;
    using System.Xml.Serialization;

    /// <summary>
    /// Plugin variant that exports only when the database reports pending work.
    /// </summary>
    public sealed class LoyalityProgramExportOnDemandPlugin : LoyalityProgramExportPluginBase
    {
        /// <summary>
        /// A false check, including a failed one, is logged and reported as success (true), so no
        /// export is attempted and the host sees no error.
        /// </summary>
        public override async Task<bool> Execute(string connectionString, IList<Parameter> parameters, CancellationToken cancellationToken)
        {
            if (await CzyWykonacEksportInternal(connectionString, cancellationToken).ConfigureAwait(false))
            {
                return await WykonajEksport(connectionString, cancellationToken).ConfigureAwait(false);
            }
            LogInfo("Nie ma potrzeby wykonania eksportu");
            return true;
        }
        /// <summary>
        /// Runs the check procedure and reads its single bit output parameter; any exception is
        /// logged and mapped to false.
        /// </summary>
        private async Task<bool> CzyWykonacEksportInternal(string connectionString, CancellationToken cancellationToken)
        {
            try
            {
                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                    using (SqlCommand command = connection.CreateCommand())
                    {
                        command.CommandText = "CBT_AMES_PROMOCJE_GENERUJ_SPRAWDZ";
                        command.CommandType = CommandType.StoredProcedure;
                        SqlParameter resultParameter = new SqlParameter("CZY_WYKONAC", SqlDbType.Bit)
                        {
                            Direction = ParameterDirection.Output
                        };
                        command.Parameters.Add(resultParameter);
                        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                        // A NULL output arrives as DBNull, so the 'as bool?' cast yields null and
                        // GetValueOrDefault turns it into false.
                        return (resultParameter.Value as bool?).GetValueOrDefault();
                    }
                }
            }
            catch (Exception ex)
            {
                LogError("Nie udało się pobrać parametrów eksportu", ex);
                return false;
            }
        }
        /// <summary>
        /// Neither plugin takes host parameters; the export settings come from the database
        /// instead.
        /// </summary>
        public override IList<Parameter> GetParameters()
        {
            return new List<Parameter>();
        }
        /// <summary>
        /// Each concrete plugin returns its own fixed key through this override.
        /// </summary>
        protected override string GetAuthKey()
        {
            return "<ON_DEMAND_PLUGIN_AUTH_KEY>";
        }
    }
    /// <summary>
    /// Plugin variant that exports on every run, without asking the database first.
    /// </summary>
    public sealed class LoyalityProgramExportPlugin : LoyalityProgramExportPluginBase
    {
        public override async Task<bool> Execute(string connectionString, IList<Parameter> parameters, CancellationToken cancellationToken)
        {
            return await WykonajEksport(connectionString, cancellationToken).ConfigureAwait(false);
        }
        public override IList<Parameter> GetParameters()
        {
            return new List<Parameter>();
        }
        protected override string GetAuthKey()
        {
            return "<PLUGIN_AUTH_KEY>";
        }
    }
    /// <summary>
    /// Shared export logic: builds three retry pipelines once per plugin instance and runs
    /// parameter reading, per-shop XML generation and upload through them.
    /// </summary>
    public abstract class LoyalityProgramExportPluginBase : VarastoPluginAbstractV5
    {
        /// <summary>
        /// Retries reading the export settings; a null result counts as a failure as well as an
        /// exception.
        /// </summary>
        private readonly ResiliencePipeline<EKSPORT_PROMOCJI_PARAMETRY> dbParametersPipeline;
        /// <summary>
        /// Retries generating one shop's promotion XML; a null string counts as a failure.
        /// </summary>
        private readonly ResiliencePipeline<string> dbOfferPipeline;
        /// <summary>
        /// Retries the upload; a false result counts as a failure.
        /// </summary>
        private readonly ResiliencePipeline<bool> apiPipeline;
        /// <summary>
        /// Shared by every upload to encode the XML body; it must match the encoding named in
        /// XmlDeclaration.
        /// </summary>
        private static readonly Encoding EncodingWindows1250 = Encoding.GetEncoding(1250);
        private static readonly string XmlDeclaration = "<?xml version=\"1.0\" encoding=\"windows-1250\"?>\r\n";
        protected LoyalityProgramExportPluginBase()
        {
            // MaxRetryAttempts = 3 means up to four calls with 30 s between them, so a stuck step
            // can hold the run for about 90 s plus call time. When retries run out, the last
            // outcome (null here) is returned rather than thrown.
            dbParametersPipeline = new ResiliencePipelineBuilder<EKSPORT_PROMOCJI_PARAMETRY>().AddRetry(
                new RetryStrategyOptions<EKSPORT_PROMOCJI_PARAMETRY>
                {
                    ShouldHandle = args => new ValueTask<bool>(args.Outcome.Exception != null || args.Outcome.Result == null),
                    Delay = TimeSpan.FromSeconds(30),
                    MaxRetryAttempts = 3,
                    OnRetry = args =>
                    {
                        // The wrapped methods catch their own exceptions and log them, so null or
                        // false outcomes retry silently and only an escaping exception is logged
                        // here.
                        if (args.Outcome.Exception != null)
                        {
                            base.LogError("Blad pobierania parametrow", args.Outcome.Exception);
                        }
                        return default;
                    }
                }
            )
                .Build();

            dbOfferPipeline = new ResiliencePipelineBuilder<string>().AddRetry(
                new RetryStrategyOptions<string>
                {
                    ShouldHandle = args => new ValueTask<bool>(args.Outcome.Exception != null || args.Outcome.Result == null),
                    Delay = TimeSpan.FromSeconds(30),
                    MaxRetryAttempts = 3,
                    OnRetry = args =>
                    {
                        if (args.Outcome.Exception != null)
                        {
                            base.LogError("Blad pobierania oferty XML", args.Outcome.Exception);
                        }
                        return default;
                    }
                }
            )
                .Build();

            // The same retry settings, applied to the boolean upload result.
            apiPipeline = new ResiliencePipelineBuilder<bool>().AddRetry(
                new RetryStrategyOptions<bool>
                {
                    ShouldHandle = args => new ValueTask<bool>(args.Outcome.Exception != null || args.Outcome.Result == false),
                    Delay = TimeSpan.FromSeconds(30),
                    MaxRetryAttempts = 3,
                    OnRetry = args =>
                    {
                        if (args.Outcome.Exception != null)
                        {
                            base.LogError("Blad pobierania wysylki XML do API", args.Outcome.Exception);
                        }
                        return default;
                    }
                }
            )
                .Build();
        }    
        
        /// <summary>
        /// Returns true only if the settings were read and every shop's XML was both generated and
        /// uploaded. A failing shop clears the result but does not stop the remaining shops.
        /// </summary>
        protected async Task<bool> WykonajEksport(string connectionString, CancellationToken cancellationToken)
        {
            bool result = true;
            var parametry = await dbParametersPipeline.ExecuteAsync(
                async token => await PobierzParametryEksportu(connectionString, cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
            // Stops before any shop is processed when the settings are missing, have no API
            // address, or list no shop with a non-blank AMES_ID_PS.
            if (parametry == null || parametry.PARAMETRY_OGOLNE == null || parametry.PARAMETRY_OGOLNE.ADRES_API == null || parametry.LISTA_PS == null || !parametry.LISTA_PS.Any(p => !String.IsNullOrWhiteSpace(p.AMES_ID_PS)))
            {
                base.LogWarning("Brak punktow do wyslania lub brak adresu API");
                return false;
            }
            // Deferred query: it is evaluated once for the log line and again by the foreach, each
            // time skipping shops with blank ids.
            var punkty = from p in parametry.LISTA_PS where !String.IsNullOrWhiteSpace(p.AMES_ID_PS) select p;
            base.LogInfo("Punkty do wyslania: " + String.Join(", ", from p in punkty select p.AMES_ID_PS));            
            foreach (EKSPORT_PROMOCJI_PARAMETRYPS punkt in punkty)
            {
                // Cancellation is checked only between shops; a shop already in progress is
                // cancelled through the token passed to its calls.
                if (cancellationToken.IsCancellationRequested)
                {
                    base.LogWarning("Cancellation requested");
                    return false;
                }
                base.LogInfo("Pobieranie promocji dla punktu: " + punkt.AMES_ID_PS);
                string xml = await dbOfferPipeline.ExecuteAsync(
                    async token => await PobierzPromocje(connectionString, punkt.AMES_ID_PS, cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
                // A shop whose promotions could not be read is not sent and fails the run.
                if (xml == null)
                {
                    result = false;
                    continue;
                }
                // The &= keeps result false once any shop fails; for example, three shops with
                // upload results true, false, true give false.
                result &= await apiPipeline.ExecuteAsync(
                    async token => await WyslijXml(xml, parametry.PARAMETRY_OGOLNE.ADRES_API, punkt.AMES_API_KEY, punkt.AMES_ID_PS, cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
                base.LogInfo("Wyslano promocje dla punktu: " + punkt.AMES_ID_PS);
            }
            return result;
        }        
        /// <summary>
        /// Runs the procedure in mode 0 with no shop id and parses the XML output into the settings
        /// object; any failure is logged and returns null, which triggers a retry.
        /// </summary>
        private async Task<EKSPORT_PROMOCJI_PARAMETRY> PobierzParametryEksportu(string connectionString, CancellationToken cancellationToken)
        {
            try
            {
                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                    using (SqlCommand command = connection.CreateCommand())
                    {
                        command.CommandText = "CBT_AMES_PROMOCJE_GENERUJ";
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("TRYB", 0);
                        command.Parameters.AddWithValue("AMES_ID_PS", DBNull.Value);
                        SqlParameter xmlResultParameter = new SqlParameter("xml", SqlDbType.Xml)
                        {
                            Direction = ParameterDirection.Output
                        };
                        command.Parameters.Add(xmlResultParameter);
                        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                        // If the output is NULL, DBNull.ToString gives text that is not parseable
                        // XML, so Deserialize throws and the catch returns null.
                        return new XmlSerializer(typeof(EKSPORT_PROMOCJI_PARAMETRY)).Deserialize(new StringReader(xmlResultParameter.Value.ToString())) as EKSPORT_PROMOCJI_PARAMETRY;
                    }
                }
            }
            catch (Exception ex)
            {
                LogError("Nie udało się pobrać parametrów eksportu", ex);
                return null;
            }
        }
        /// <summary>
        /// Runs the same procedure in mode 1 for one shop and returns the raw XML text without
        /// parsing it; exceptions are logged and give null.
        /// </summary>
        private async Task<string> PobierzPromocje(string connectionString, string punkt, CancellationToken cancellationToken)
        {
            try
            {
                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                    using (SqlCommand command = connection.CreateCommand())
                    {
                        command.CommandText = "CBT_AMES_PROMOCJE_GENERUJ";
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("TRYB", 1); // generuj promocje
                        command.Parameters.AddWithValue("AMES_ID_PS", punkt);
                        SqlParameter xmlResultParameter = new SqlParameter("xml", SqlDbType.Xml)
                        {
                            Direction = ParameterDirection.Output
                        };
                        command.Parameters.Add(xmlResultParameter);
                        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                        return xmlResultParameter.Value.ToString();
                    }
                }
            }
            catch (Exception ex) 
            { 
                LogError("Nie udało się pobrać danych do eksportu dla punktu " + punkt, ex);
                return null;                
            }
        }        
        /// <summary>
        /// Posts one shop's XML and returns false on a non-success status or any exception, so the
        /// API pipeline retries it.
        /// </summary>
        private async Task<bool> WyslijXml(string xml, string adresApi, string apiKey, string punkt, CancellationToken cancellationToken)
        {
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    // The shop's key is sent twice, once as an ApiKey header and once as a Bearer
                    // token.
                    client.DefaultRequestHeaders.Add("ApiKey", apiKey);
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
                    using (MultipartFormDataContent content = new MultipartFormDataContent())
                    {
                        // The declaration is prepended to the body, and StringContent encodes the
                        // whole text as windows-1250 with that charset in its Content-Type.
                        StringContent xmlContent = new StringContent(XmlDeclaration + xml, EncodingWindows1250, "application/xml");
                        // The form carries two parts: the XML as a file named file.xml under field
                        // "file", and the shop id under "storeId".
                        content.Add(xmlContent, "file", "file.xml");
                        content.Add(new StringContent(punkt), "storeId");                        
                        UriBuilder uriBuilder = GetTargetUri(adresApi);
                        var response = await client.PostAsync(uriBuilder.ToString(), content, cancellationToken).ConfigureAwait(false);
                        // The status, reason phrase and response body are logged before false is
                        // returned, to help explain the rejection.
                        if (!response.IsSuccessStatusCode)
                        {
                            LogError($"Błąd podczas wysyłania danych do API: {response.StatusCode} - {response.ReasonPhrase}");
                            string responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            LogError("Response content: " + responseContent);
                            return false;
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                LogError("Nie udało się wysłać danych do API", ex);
                return false;
            }
        }

        /// <summary>
        /// Appends the fixed endpoint to the configured address, adding a slash only when one is
        /// missing. For example, path "/api" becomes "/api/offers/sync", and "/api/" also becomes
        /// "/api/offers/sync".
        /// </summary>
        private static UriBuilder GetTargetUri(string adresApi)
        {
            UriBuilder uriBuilder = new UriBuilder(adresApi);
            // check last character and if is not '/' add "/" and append target ("offers/sync")
            if (!uriBuilder.Path.EndsWith("/"))
            {
                uriBuilder.Path += "/";
            }
            uriBuilder.Path += "offers/sync";            
            return uriBuilder;
        }
    }      
    /// <summary>
    /// Root of the settings XML: an element EKSPORT_PROMOCJI_PARAMETRY with an ID_EKSPORTU
    /// attribute, a PARAMETRY_OGOLNE child and a LISTA_PS list.
    /// </summary>
    [System.Xml.Serialization.XmlRootAttribute(Namespace="", IsNullable=false)]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class EKSPORT_PROMOCJI_PARAMETRY
    {
        private EKSPORT_PROMOCJI_PARAMETRYPARAMETRY_OGOLNE pARAMETRY_OGOLNEField;
        private EKSPORT_PROMOCJI_PARAMETRYPS[] lISTA_PSField;
        private string iD_EKSPORTUField;
        public EKSPORT_PROMOCJI_PARAMETRYPARAMETRY_OGOLNE PARAMETRY_OGOLNE
        {
            get { return this.pARAMETRY_OGOLNEField; }
            set { this.pARAMETRY_OGOLNEField = value; }
        }
        /// <summary>
        /// Each shop is a PS element inside LISTA_PS; if the list element is absent, the property
        /// stays null, and WykonajEksport treats that as having no shops.
        /// </summary>
        [System.Xml.Serialization.XmlArrayItemAttribute("PS", IsNullable=false)]
        public EKSPORT_PROMOCJI_PARAMETRYPS[] LISTA_PS
        {
            get { return this.lISTA_PSField; }
            set { this.lISTA_PSField = value; }
        }
        /// <summary>
        /// Read from an attribute of the root element, not from a child element.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string ID_EKSPORTU
        {
            get { return this.iD_EKSPORTUField; }
            set { this.iD_EKSPORTUField = value; }
        }
    }
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class EKSPORT_PROMOCJI_PARAMETRYPARAMETRY_OGOLNE
    {
        /// <summary>
        /// Base address of the target API, read from the ADRES_API attribute; GetTargetUri appends
        /// the endpoint path to it.
        /// </summary>
        private string aDRES_APIField;
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string ADRES_API
        {
            get { return this.aDRES_APIField; }
            set { this.aDRES_APIField = value; }
        }
    }
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class EKSPORT_PROMOCJI_PARAMETRYPS
    {
        /// <summary>
        /// AMES_ID_PS identifies the shop in the procedure call and the storeId form field;
        /// AMES_API_KEY is the key sent with that shop's upload.
        /// </summary>
        private string aMES_ID_PSField;
        private string aMES_API_KEYField;
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string AMES_ID_PS
        {
            get { return this.aMES_ID_PSField; }
            set { this.aMES_ID_PSField = value; }
        }
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string AMES_API_KEY
        {
            get { return this.aMES_API_KEYField; }
            set { this.aMES_API_KEYField = value; }
        }
    }
}
