/*
 * Adds the Autofac Quartz integration: the scheduler factory and job factory from
 * QuartzAutofacFactoryModule, and the job classes of the given assembly from
 * QuartzAutofacJobsModule.
 */
using System.Reflection;
using Autofac;
using Autofac.Extras.Quartz;

namespace Dravodor.AutoUpdater.WinService
{
    public class QuartzModule : Autofac.Module
    {
        private Assembly modelAssembly;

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
}
