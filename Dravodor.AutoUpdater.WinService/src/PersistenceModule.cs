using Autofac;
using Dravodor.AutoUpdater.Model;
using System.Linq;
using System.Reflection;

namespace Dravodor.AutoUpdater.WinService
{
    /// <summary>
    /// An Autofac module that registers AutoUpdaterService and the repository classes of the given
    /// assembly, all as single instances.
    /// </summary>
    public class PersistenceModule : Autofac.Module
    {
        private Assembly persistenceAssembly;

        public PersistenceModule(Assembly persistenceAssembly)
        {
            this.persistenceAssembly = persistenceAssembly;
        }

        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<AutoUpdaterService>().AsSelf().SingleInstance();

            // A class ending in Repository and implementing IRepository is exposed as the first
            // other interface GetInterfaces returns, or as itself when it has none besides
            // IRepository.
            builder.RegisterAssemblyTypes(new[] { persistenceAssembly })
                .Where(t => t.Name.EndsWith("Repository"))
                .AssignableTo<IRepository>()
                .As(t => !t.GetInterfaces().Any(i => i.Name != "IRepository")
                        ? t
                        : t
                            .GetInterfaces()
                            .First(i => i.Name != "IRepository")
                )
                .SingleInstance();
        }
    }
}
