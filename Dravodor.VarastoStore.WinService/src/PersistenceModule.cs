/*
 * Registers the store data layer: VarastoService as a singleton, IStoreRepository built on each
 * resolve from a connection string passed as a string parameter, and one shared RepositoryFactory
 * for IStoreRepository.
 */
using System.Reflection;
using Autofac;
using Module = Autofac.Module;
using Dravodor.VarastoStore.Model;
using Dravodor.VarastoStore.Model.Repository;
using NLog;

// ReSharper disable CheckNamespace

namespace Dravodor.VarastoStore.WinService;

#pragma warning disable CS1591
public class PersistenceModule : Module
{
    private readonly Assembly persistenceAssembly;

    public PersistenceModule(Assembly persistenceAssembly)
    {
        this.persistenceAssembly = persistenceAssembly;
    }

    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<VarastoService>()
            .AsSelf()
            .SingleInstance();

        // The caller must supply the connection string as a TypedParameter; the repository also
        // gets its own NLog logger and the database instance provider from the container.
        builder.Register((c, p) =>
            {
                var dbConn = p.TypedAs<string>();
                var logger = LogManager.GetLogger(typeof(StoreRepository).FullName);
                var dbService = c.Resolve<IDbInstanceProviderService>();
                return new StoreRepository(dbConn, logger, dbService);
            })
            .As<IStoreRepository>()
            .InstancePerDependency();

        builder.RegisterType<RepositoryFactory<IStoreRepository>>()
            .As<IRepositoryFactory<IStoreRepository>>()
            .SingleInstance();
    }
}
#pragma warning restore CS1591
