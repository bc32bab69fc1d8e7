/*
 * Wires Quartz into Autofac: one module registers the scheduler factory, the other registers the
 * Quartz job types found in the model assembly so the scheduler can build them through the
 * container.
 */
using System.Reflection;
using Autofac;
using Module = Autofac.Module;
using Autofac.Extras.Quartz;

// ReSharper disable CheckNamespace

namespace Dravodor.VarastoStore.WinService
{
    #pragma warning disable CS1591
    public class QuartzModule : Module
    {
        private readonly Assembly modelAssembly;

        public QuartzModule(Assembly modelAssembly)
        {
            this.modelAssembly = modelAssembly;
        }

        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterModule(new QuartzAutofacFactoryModule());
            builder.RegisterModule(new QuartzAutofacJobsModule(modelAssembly));
        }
    }
    #pragma warning restore CS1591
}
