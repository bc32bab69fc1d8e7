using System;
using System.Linq;
using Autofac;
using Autofac.Core;
using Autofac.Core.Resolving.Pipeline;
using NLog;

namespace Dravodor.VarastoStore.WinService.Middlewares
{
    public partial class NLogMiddleware : IResolveMiddleware
    {
        /// <summary>
        /// Runs in the parameter-selection phase, before the component is activated.
        /// </summary>
        public PipelinePhase Phase => PipelinePhase.ParameterSelection;

        /// <summary>
        /// Hands every constructor parameter of type NLog.ILogger a logger named after the class
        /// that receives it.
        /// </summary>
        public void Execute(ResolveRequestContext context, Action<ResolveRequestContext> next)
        {
            context.ChangeParameters(context.Parameters.Union(new[]
            {
                new ResolvedParameter(
                    (p, i) => p.ParameterType == typeof(ILogger),
                    (p, i) => LogManager.GetLogger(p.Member.DeclaringType.FullName))
            }));

            next(context);
        }
    }
}
