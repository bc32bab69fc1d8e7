/*
 * Selects the full export for the base sync workflow. Stage 1 calls GetProductXml through the
 * repository retry policy, with the query timeout from GetBarcodesFromDBTimeout, and GetAuthKey
 * returns this variant's key.
 */
using System.Threading;

namespace Dravodor.UpdateProductDatabasePlugin
{
  public sealed class UpdateProductDatabasePlugin : UpdateProductDatabasePluginBase
  {
    public UpdateProductDatabasePlugin()
      : base()
    { }

    #region Methods - overrides

    protected override ProductDTO GetProductXmlConcrete(CancellationToken cancellationToken)
    {
      return repositoryRetryPolicy.Execute(() => updateProductDatabaseRepository.GetProductXml(GetParameterValue<int>(executionParameters, "GetBarcodesFromDBTimeout")));
    }

    protected override string GetAuthKey()
    {
        return "AUTH_KEY_PLACEHOLDER";
    }

    #endregion
  }
}
