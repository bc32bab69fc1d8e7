using Autofac.Core.Resolving.Pipeline;

namespace Dravodor.VarastoStore.WinService.Middlewares
{
    public partial class NLogMiddleware : IResolveMiddleware
    {
        /// <summary>
        /// Runs in the parameter-selection phase, before the component is activated.
        /// </summary>
        public PipelinePhase Phase => PipelinePhase.ParameterSelection;
    }
}
