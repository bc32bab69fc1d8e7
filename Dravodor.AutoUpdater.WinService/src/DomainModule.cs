/*
 * An Autofac module that registers, from the given model assembly, the service and repository
 * classes found by name suffix and marker interface. It also registers the MediatR mediator with
 * its request handlers, the parameter configuration service and AutoUpdaterService itself.
 * Services and handlers are single instances, while repositories get one instance per lifetime
 * scope.
 */
using Autofac;
using Dravodor.AutoUpdater.Model;
using MediatR;
using System.Linq;
using System.Reflection;

namespace Dravodor.AutoUpdater.WinService
{
    public class DomainModule : Autofac.Module
    {
        private Assembly modelAssembly;

        public DomainModule(Assembly modelAssembly)
        {
            this.modelAssembly = modelAssembly;
        }

        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<AutoUpdaterService>().AsSelf().SingleInstance();

            // Each class whose name ends in Service and that implements IAutoServiceRegister is
            // exposed as the first interface GetInterfaces returns other than that marker, or as
            // its own type if it has no other. A class implementing IFooService and the marker
            // resolves as IFooService.
            builder.RegisterAssemblyTypes(new[] { modelAssembly })
                .Where(t => t.Name.EndsWith("Service"))
                .AssignableTo<IAutoServiceRegister>()
                .As(t => !t.GetInterfaces().Any(i => i.Name != "IAutoServiceRegister")
                        ? t
                        : t
                            .GetInterfaces()
                            .First(i => i.Name != "IAutoServiceRegister")
                )
                .SingleInstance();

            // Repositories follow the same exposure rule as services, but with one instance per
            // lifetime scope.
            builder.RegisterAssemblyTypes(new[] { modelAssembly })
                .Where(t => t.Name.EndsWith("Repository"))
                .AssignableTo<IAutoServiceRegister>()
                .As(t => !t.GetInterfaces().Any(i => i.Name != "IAutoServiceRegister")
                        ? t
                        : t
                            .GetInterfaces()
                            .First(i => i.Name != "IAutoServiceRegister")
                )
                .InstancePerLifetimeScope();

            builder.RegisterType<Mediator>().As<IMediator>().SingleInstance();

            // Classes ending in Handler are registered against each closed IRequestHandler<,> they
            // implement, as single instances.
            builder.RegisterAssemblyTypes(new[] { modelAssembly })
                .Where(t => t.Name.EndsWith("Handler"))
                .AsClosedTypesOf(typeof(IRequestHandler<,>))
                .SingleInstance();

            // Exposed both as the interface and as its own class, and both resolve to one shared
            // instance.
            builder.RegisterType<ParameterConfigurationService>().As<IParameterConfigurationService>().AsSelf().SingleInstance();
        }
    }
}
