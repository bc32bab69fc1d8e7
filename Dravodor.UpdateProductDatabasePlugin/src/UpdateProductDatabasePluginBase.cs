/*
 * Runs a three-stage product sync with a central service. First it exports product XML from the
 * local database, then it posts that XML to central to get a database id, and finally it polls
 * central for a zipped result and imports its three XML parts back into the database. Execute
 * stores the run's repository, parameters and base URL in fields that every later stage reads, so
 * those stages work only after Execute has set them. Subclasses choose the stage-1 export. Each
 * stage has its own deadline and checks cancellation between steps, and exceptions inside the
 * stages end the run with false.
 */
using Dravodor.UpdateProductDatabasePlugin.Repository;
using Dravodor.VarastoStore.PluginInterface;
using Ionic.Zip;
using Newtonsoft.Json;
using Polly;
using Polly.Retry;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Dravodor.UpdateProductDatabasePlugin
{
  public abstract class UpdateProductDatabasePluginBase : VarastoPluginAbstractV5
  {
    /// <summary>
    /// The directory of the plugin assembly; the Responses folder for downloaded archives is
    /// created under it.
    /// </summary>
    private readonly string pluginLocation;
    /// <summary>
    /// Retries any exception 3 times, 30 seconds apart, so a failing call gets 4 attempts over at
    /// least 90 seconds. The handle predicate logs every exception, including the last one, before
    /// Polly rethrows it.
    /// </summary>
    protected readonly RetryPolicy repositoryRetryPolicy;
    /// <summary>
    /// Also treats a false return as a failure to retry. Once retries run out, Polly's Execute
    /// hands back that false result instead of throwing.
    /// </summary>
    protected readonly RetryPolicy<bool> importRetryPolicy;
    protected IUpdateProductDatabaseRepository updateProductDatabaseRepository;

    /// <summary>
    /// Set at the start of Execute and read through GetParameterValue by every stage, so the names
    /// read there must match those declared in Parameters.
    /// </summary>
    protected IList<Parameter> executionParameters;

    private string baseUrl;

    /// <summary>
    /// Maps an environment name to the central API root. Any other name, including null, falls to
    /// the default and gets the same local address as dev.
    /// </summary>
    private string GetBaseUrl(string environment)
    {
        switch (environment)
        {
            case "dev":
                return "http://localhost:8097";
            case "stage":
                return "https://stage.central.example:8443";
            case "production":
                return "https://central.example";
            default:
                return "http://localhost:8097";
        }
    }
    protected UpdateProductDatabasePluginBase()
      : base()
    {
      pluginLocation = Path.GetDirectoryName(this.GetType().Assembly.Location);

      repositoryRetryPolicy = Policy
        .Handle<Exception>(exception =>
        {
          LogError(exception.Message, exception);
          return true;
        })
        .WaitAndRetry(3, retryAttempt => TimeSpan.FromSeconds(30));

      importRetryPolicy = Policy
      .Handle<Exception>(exception =>
        {
          LogError(exception.Message, exception);
          return true;
        })
      .OrResult<bool>(x => x == false)
        .WaitAndRetry(3, retryAttempt => TimeSpan.FromSeconds(30));

    }

    #region Methods - abstract

    /// <summary>
    /// Performs one stage-1 export attempt. The shown subclasses do not pass the token on, so
    /// cancellation is seen only after the call returns.
    /// </summary>
    protected abstract ProductDTO GetProductXmlConcrete(CancellationToken cancellationToken);

    #endregion

    #region Methods - overrides

    /// <summary>
    /// Stops with false as soon as a stage yields nothing. For example, an empty export gives ""
    /// from stage 1, SendBarcodesToCentral turns that into null, and central is never asked for a
    /// database.
    /// </summary>
    public override async Task<bool> Execute(string connectionString, IList<Parameter> parameters, CancellationToken cancellationToken)
    {
      executionParameters = parameters;

      baseUrl = GetBaseUrl(Host.GetEnvironmentName());

      updateProductDatabaseRepository = new UpdateProductDatabaseRepository(connectionString);

      try
      {
        var productsXml = GetProductsXml(cancellationToken);

        if (productsXml == null)
        {
          return false;
        }

        var productDatabaseId = await SendBarcodesToCentral(productsXml, cancellationToken).ConfigureAwait(false);

        if ((!productDatabaseId.HasValue) || (productDatabaseId.Value == Guid.Empty))
        {
          return false;
        }

        return await ImportDataFromCentral(productDatabaseId.Value, cancellationToken).ConfigureAwait(false);
      }
      catch (Exception exception)
      {
        LogError("error:" + exception.Message, exception);
        return false;
      }
    }

    /// <summary>
    /// Repeats the export until an attempt returns a successful DTO or the deadline, 20 minutes by
    /// default, passes. The deadline is checked only after an attempt, so at least one runs even
    /// with a limit of 0. An exception that outlasts the repository retries leaves this loop at
    /// once.
    /// </summary>
    private string GetProductsXml(CancellationToken cancellationToken)
    {
      var getBarcodesTimeLimit = DateTime.Now.AddMinutes(GetParameterValue<int>(executionParameters, "GetBarcodesTimeLimit"));

      ProductDTO productDTO;

      while (true)
      {
        productDTO = GetProductXmlConcrete(cancellationToken);

        if (cancellationToken.IsCancellationRequested)
        {
          LogWarning("Cancellation requested at stage 1. Exiting...");
          return null;
        }

        if (productDTO != null)
        {
          if (productDTO.IsSuccess)
          {
            if (!string.IsNullOrWhiteSpace(productDTO.Xml))
            {
              LogInfo(string.Format("({0}) Downloaded products XML. Total length: {1}", InstanceName, productDTO.Xml.Length));
            }
            else
            {
              // An empty result still counts as success and ends the loop; stage 2 rejects the
              // empty string.
              LogDebug($"({InstanceName}) Downloaded products XML. Total length: 0");
            }

            break;
          }
        }

        if (DateTime.Now > getBarcodesTimeLimit)
        {
          LogInfo($"({InstanceName}) Get Products XML - time limit exceeded");
          break;
        }
      }

      // On a timeout, this returns the last DTO's Xml whatever its IsSuccess, or null if that DTO
      // was null.
      return productDTO?.Xml;
    }

    /// <summary>
    /// Polls central for the compressed database until it arrives and imports it. Returns false
    /// when the time limit passes without an import or on cancellation.
    /// </summary>
    private async Task<Boolean> ImportDataFromCentral(Guid id, CancellationToken cancellationToken)
    {
      LogInfo($"({InstanceName}) Waiting before the first request ...");

      // Cancellation ends the wait (default 60 seconds) early.
      await Task.WhenAny(Task.Delay(TimeSpan.FromSeconds(GetParameterValue<int>(executionParameters, ("WaitBeforeFirstRequest"))), cancellationToken)).ConfigureAwait(false);

      if (cancellationToken.IsCancellationRequested)
      {
        LogWarning("Cancellation requested at stage 3a. Exiting...");
        return false;
      }

      // The deadline, 30 minutes by default, starts only after the first wait, so with defaults
      // the stage can run for over 31 minutes.
      var importDataFromCentralTimeLimit = DateTime.Now.AddMinutes(GetParameterValue<int>(executionParameters, "ImportDataFromCentralTimeLimit"));

      var parameters = new List<KeyValuePair<string, string>>();
      parameters.Add(new KeyValuePair<string, string>("id", id.ToString()));

      DTO.HurtImportDTO responseFromCentral = null;

      while (true)
      {
        // A downloaded result is kept across passes, so an import that returns false is retried
        // with the same data instead of downloading again.
        if (responseFromCentral == null)
        {
          var result = await Host.SendGetRequest(this, InstanceName, $"{baseUrl}/api/Product/{id.ToString()}", parameters, null, ResultType.Raw).ConfigureAwait(false);

          if (cancellationToken.IsCancellationRequested)
          {
            LogWarning("Cancellation requested at stage 3b. Exiting...");
            return false;
          }

          // A null result leads to the deadline check and a wait before the next poll.
          if (result.Result != null)
          {
            responseFromCentral = DeserializeZipFileToObject(id.ToString(), result.Result as byte[]);
          }
        }

        if (responseFromCentral != null)
        {
          LogInfo($"({InstanceName}) Downloaded product database from central. Importing...");

          // Import exceptions get 4 attempts, 30 seconds apart, and are then rethrown to Execute's
          // catch. A false result after every retry keeps the loop going.
          var isImported = importRetryPolicy.Execute(() => updateProductDatabaseRepository.HurtImport(responseFromCentral, GetParameterValue<int>(executionParameters, "ImportToDbTimeout")));

          if (isImported)
          {
            LogInfo($"({InstanceName}) Import completed");
            break;
          }

          if (cancellationToken.IsCancellationRequested)
          {
            LogWarning("Cancellation requested at stage 4. Exiting...");
            return false;
          }
        }

        if (cancellationToken.IsCancellationRequested)
        {
          LogWarning("Cancellation requested at stage 5. Exiting...");
          return false;
        }

        // With defaults, a poll happens about every minute plus request time, so roughly 30 polls
        // run before this check ends the stage.
        if (DateTime.Now > importDataFromCentralTimeLimit)
        {
          LogInfo($"({InstanceName}) Download and import product database - time limit exceeded");
          return false;
        }

        LogInfo($"({InstanceName}) Waiting before next request ...");

        // A cancelled wait ends without throwing, and the next pass still sends one request or
        // import before a cancellation check notices.
        await Task.WhenAny(Task.Delay(TimeSpan.FromSeconds(GetParameterValue<int>(executionParameters, ("WaitBeforeNextRequests"))), cancellationToken)).ConfigureAwait(false);
      }

      responseFromCentral = null;

      return true;
    }

    /// <summary>
    /// Converts central's zip bytes into a HurtImportDTO by way of disk. It saves
    /// Responses/{id}.zip, extracts it into Responses/{id}, and reads {id}.part1, .part2 and .part3
    /// from that folder's root into Towary, TowaryKlasy and Klasyfikacje. A missing part throws,
    /// and the exception propagates to Execute's catch.
    /// </summary>
    private DTO.HurtImportDTO DeserializeZipFileToObject(string id, Byte[] fileBytes)
    {
      var outputFolderName = Path.Combine(pluginLocation, "Responses");

      if (!Directory.Exists(outputFolderName))
      {
        Directory.CreateDirectory(outputFolderName);
      }

      System.IO.File.WriteAllBytes(Path.Combine(outputFolderName, $"{id}.zip"), fileBytes);

      var readOption = new ReadOptions() { StatusMessageWriter = new System.IO.StringWriter() };

      DTO.HurtImportDTO dto;
      using (ZipFile zipFile = ZipFile.Read(Path.Combine(outputFolderName, $"{id}.zip"), readOption))
      {
        dto = new DTO.HurtImportDTO();

        var extractionFolderPath = Path.Combine(outputFolderName, id);
        var part1Path = Path.Combine(outputFolderName, id, $"{id}.part1");
        var part2Path = Path.Combine(outputFolderName, id, $"{id}.part2");
        var part3Path = Path.Combine(outputFolderName, id, $"{id}.part3");

        zipFile.ExtractAll(extractionFolderPath);

        dto.Towary = File.ReadAllText(part1Path);
        dto.TowaryKlasy = File.ReadAllText(part2Path);
        dto.Klasyfikacje = File.ReadAllText(part3Path);
      }

      // Runs after the using block has disposed of the ZipFile, so the archive is no longer open.
      // A failed cleanup only logs a warning, and the DTO is still returned.
      try
      {
        File.Delete(Path.Combine(outputFolderName, $"{id}.zip"));
        File.Delete(Path.Combine(outputFolderName, id, $"{id}.part1"));
        File.Delete(Path.Combine(outputFolderName, id, $"{id}.part2"));
        File.Delete(Path.Combine(outputFolderName, id, $"{id}.part3"));
        Directory.Delete(Path.Combine(outputFolderName, id), true);
      }
      catch (IOException)
      {
        Host.LogWarning(this, $"Error deleting file {id}.zip.");
      }

      return dto;
    }

    /// <summary>
    /// Posts the XML as text/plain and returns central's database id. Empty or whitespace XML
    /// returns null at once. Otherwise the loop runs until a non-empty Guid arrives or the
    /// deadline, 10 minutes by default, passes, in which case it returns Guid.Empty.
    /// </summary>
    private async Task<Guid?> SendBarcodesToCentral(string productsXml, CancellationToken cancellationToken)
    {
      var sendBarcodesTimeLimit = DateTime.Now.AddMinutes(GetParameterValue<int>(executionParameters, "SendBarcodesTimeLimit"));

      var id = Guid.Empty;

      if (!string.IsNullOrWhiteSpace(productsXml))
      {
        while (true)
        {
          LogInfo(string.Format("({0}) Sending {1} bytes to Central", InstanceName, productsXml.Length));

          IList<KeyValuePair<String, String>> newHeaders = new List<KeyValuePair<string, string>>();

          newHeaders.Add(new KeyValuePair<string, string>("Content-Type", "text/plain"));

          var result = await Host.SendPostRequest(this, InstanceName, $"{baseUrl}/api/Product", null, productsXml, newHeaders).ConfigureAwait(false);

          if (cancellationToken.IsCancellationRequested)
          {
            LogWarning("Cancellation requested at stage 2. Exiting...");
            return null;
          }

          if (result.Success)
          {
            // The body must be a JSON string holding a Guid, or the parse throws. An empty Guid
            // loops again with no wait.
            id = JsonConvert.DeserializeObject<Guid>((string)result.Result);
          }
          else
          {
            LogWarning("Could not get the response");
            // This pause ignores the token, so cancellation is noticed only after the next
            // request.
            await Task.Delay(60000);
          }

          if (id != Guid.Empty)
          {
            break;
          }

          if (DateTime.Now > sendBarcodesTimeLimit)
          {
            LogInfo($"({InstanceName}) Sending barcodes to central - time limit exceeded");
            break;
          }
        }
        return id;
      }

      return null;
    }

    /// <summary>
    /// Builds a new list on each call. Time limits are in minutes, while DB timeouts and waits are
    /// in seconds; for example, GetBarcodesFromDBTimeout is 300 seconds per query, inside
    /// GetBarcodesTimeLimit's 20 minutes overall.
    /// </summary>
    private IList<Parameter> Parameters
    {
      get
      {
        return new List<Parameter>()
        {
          new Parameter() { Name = "InstanceName", DefaultValue = "1", Description = "Nazwa instancji", DisplayName = "Nazwa instancji", ReadOnly = true, Type = ParameterTypes.Input, ValueType = ParameterValueType.String, Visable = false },
          new Parameter() { Name = "GetBarcodesTimeLimit", DefaultValue = "20", Description = "Total minutes to give up getting barcodes from domain system. It may query DB multiple time but not exceed this time limit", DisplayName = "Get barcode time limit", ReadOnly = true, Type = ParameterTypes.Input, ValueType = ParameterValueType.Int, Visable = false },
          new Parameter() { Name = "GetBarcodesFromDBTimeout", DefaultValue = "300", Description = "Total seconds to give up getting barcodes from domain system (database timeout - one query timeout)", DisplayName = "Get barcode DB timeout", ReadOnly = true, Type = ParameterTypes.Input, ValueType = ParameterValueType.Int, Visable = false },
          new Parameter() { Name = "SendBarcodesTimeLimit", DefaultValue = "10", Description = "Total minutes to give up sending barcodes to Central API", DisplayName = "Send barcode time limit", ReadOnly = true, Type = ParameterTypes.Input, ValueType = ParameterValueType.Int, Visable = false },
          new Parameter() { Name = "ImportDataFromCentralTimeLimit", DefaultValue = "30", Description = "Total minutes to give up importing barcodes from Central API", DisplayName = "Import data from central time limit", ReadOnly = true, Type = ParameterTypes.Input, ValueType = ParameterValueType.Int, Visable = false },
          new Parameter() { Name = "ImportToDbTimeout", DefaultValue = "600", Description = "Total seconds to give up importing barcodes from Central API to domain database", DisplayName = "Import data to domain database (database timeout - one query)", ReadOnly = true, Type = ParameterTypes.Input, ValueType = ParameterValueType.Int, Visable = false },
          new Parameter() { Name = "WaitBeforeFirstRequest", DefaultValue = "60", Description = "Total seconds to wait before first request the Central API for the compressed product database", DisplayName = "Wait before first request", ReadOnly = true, Type = ParameterTypes.Input, ValueType = ParameterValueType.Int, Visable = false },
          new Parameter() { Name = "WaitBeforeNextRequests", DefaultValue = "60", Description = "Total seconds to wait before every next request the Central API for the compressed product database", DisplayName = "Wait before next request", ReadOnly = true, Type = ParameterTypes.Input, ValueType = ParameterValueType.Int, Visable = false }
        };
      }
    }

    public override IList<Parameter> GetParameters()
    {
      return Parameters;
    }

    #endregion
  }
}
