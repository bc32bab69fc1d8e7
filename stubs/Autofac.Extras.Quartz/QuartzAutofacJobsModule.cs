// Stand-in for Autofac.Extras.Quartz (QuartzAutofacJobsModule): registers every concrete IJob
// type of the given assemblies so the Autofac job factory can build them.
using System.Linq;
using System.Reflection;
using Quartz;

namespace Autofac.Extras.Quartz
{
    public class QuartzAutofacJobsModule : Module
    {
        private readonly Assembly[] assemblies;

        public QuartzAutofacJobsModule(params Assembly[] assemblies)
        {
            this.assemblies = assemblies;
        }

        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterAssemblyTypes(assemblies)
                .Where(t => typeof(IJob).IsAssignableFrom(t) && !t.IsAbstract && t.IsClass)
                .AsSelf().InstancePerLifetimeScope();
        }
    }
}
