/*
 * Registers NLog's LogFactory and Logger with Autofac and adds the middleware given to the
 * constructor to the resolve pipeline of each component registration this module is attached to.
 */
using Autofac;
using Autofac.Core;
using Autofac.Core.Registration;
using Autofac.Core.Resolving.Pipeline;
using NLog;
using Module = Autofac.Module;

// ReSharper disable CheckNamespace

namespace Dravodor.VarastoStore.WinService
{
#pragma warning disable CS1591
    public class LoggerModule : Module
    {
        private readonly IResolveMiddleware middleware;

        public LoggerModule(IResolveMiddleware middleware)
        {
            this.middleware = middleware;
        }

        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<LogFactory>()
                .SingleInstance();
            
            // A fresh Logger is fetched from LogManager on every resolve.
            builder.Register(x => LogManager.GetLogger(x.GetType().FullName))
                .As<Logger>()
                .InstancePerDependency();
        }

        protected override void AttachToComponentRegistration(IComponentRegistryBuilder componentRegistry, 
            IComponentRegistration registration)
        {
            registration.PipelineBuilding += (sender, pipeline) =>
            {
                // EndOfPhase places the middleware last within the phase the middleware itself
                // declares.
                pipeline.Use(middleware, MiddlewareInsertionMode.EndOfPhase);
            };
        }
    }
#pragma warning restore CS1591
}
