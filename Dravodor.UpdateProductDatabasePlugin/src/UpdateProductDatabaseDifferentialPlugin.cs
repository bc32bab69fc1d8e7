/*
 * Selects the differential export for the base sync workflow. Stage 1 calls
 * GetProductXmlDifferential through the repository retry policy, with the per-query timeout read
 * from GetBarcodesFromDBTimeout. GetAuthKey returns this variant's own key string.
 */
using System.Threading;

namespace Dravodor.UpdateProductDatabasePlugin
{
  public sealed class UpdateProductDatabaseDifferentialPlugin : UpdateProductDatabasePluginBase
    {
        public UpdateProductDatabaseDifferentialPlugin()
            : base()
        { }

        #region Methods - overrides

        protected override ProductDTO GetProductXmlConcrete(CancellationToken cancellationToken)
        {
            return repositoryRetryPolicy.Execute(() => updateProductDatabaseRepository.GetProductXmlDifferential(GetParameterValue<int>(executionParameters, "GetBarcodesFromDBTimeout")));
        }

        protected override string GetAuthKey()
        {
            return "DIFFERENTIAL_AUTH_KEY_PLACEHOLDER";
        }

        #endregion
    }
}
