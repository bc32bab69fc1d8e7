/*
 * Registers the service's domain components with Autofac: MediatR handlers found next to
 * PluginStateRequest, one shared IHttpClientFactory with two named clients, every model-assembly
 * type ending in Service that opts in through IAutoServiceRegister, and hand-built factories for
 * services that need a database connection string when they are resolved. Those factories read a
 * string TypedParameter, so callers must resolve them with the connection string;
 * IVarastoCentralService passes its string on to the identity provider it resolves. Several
 * registrations read their settings from the singleton IVarastoConfigManager at resolve time.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using Autofac;
using Module = Autofac.Module;
using Autofac.Extensions.DependencyInjection;
using Dravodor.VarastoStore.Model;
using Dravodor.VarastoStore.Model.Infrastructure;
using Dravodor.VarastoStore.Model.Infrastructure.Services;
using Dravodor.VarastoStore.Model.OAuth;
using Dravodor.VarastoStore.Model.OAuth.Services;
using Dravodor.VarastoStore.Model.Repository;
using Dravodor.VarastoStore.Model.Services;
using Dravodor.VarastoStore.Settings;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using NLog;

namespace Dravodor.VarastoStore.WinService
{
	#pragma warning disable CS1591
	public class DomainModule : Module
	{
		private readonly Assembly modelAssembly;
		private readonly string environmentName;

		public DomainModule(Assembly modelAssembly, string environmentName)
		{
			this.modelAssembly = modelAssembly;
			this.environmentName = environmentName;
		}

		protected override void Load(ContainerBuilder builder)
		{
			// MediatR's registrations are made in a separate ServiceCollection and copied into the
			// Autofac builder by Populate, because AddMediatR targets Microsoft DI.
			var serviceCollection = new ServiceCollection();
			serviceCollection.AddMediatR(cfg => { cfg.RegisterServicesFromAssemblyContaining<PluginStateRequest>(); });
			builder.Populate(serviceCollection);

			builder.RegisterType<VarastoService>()
				.AsSelf()
				.SingleInstance();

			// Process-wide setting: 10 seconds converted to 10000 ms, the idle time after which
			// ServicePointManager may close an unused connection; it takes effect when the module
			// loads, not when a client is created.
			ServicePointManager.MaxServicePointIdleTime = (int) TimeSpan.FromSeconds(10).TotalMilliseconds;
			// The factory is built once from its own ServiceCollection inside this delegate, kept
			// apart from the Autofac container.
			builder.Register(ctx =>
			{
				var services = new ServiceCollection();

				// WATCH OUT USING THIS WITH DI.Autofac, additional problems and conflicts "IHttpClientFactory"
				// https://github.com/dotnet/AspNetCore/issues/42111
				// https://stackoverflow.com/questions/57668787/does-autofac-7-1-0-support-addhttpclient-in-net-framework

				var configManager = ctx.Resolve<IVarastoConfigManager>();

				// OAuthUrl is read each time an "oAuth" client is created, from the config manager
				// captured when the factory was first resolved; its handlers are recycled after 60
				// seconds, the "default" ones after 10 minutes.
				services.AddHttpClient("oAuth", c =>
					{
						c.BaseAddress = new Uri(configManager.ConnectorSettings.OAuthUrl);
						c.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue {NoCache = true, NoStore = true};
					}).SetHandlerLifetime(TimeSpan.FromSeconds(60));

				services.AddHttpClient("default", c =>
					// We want disable caching http requests, e.g. when we download file list from central service
					{
						c.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue {NoCache = true, NoStore = true};
					}).SetHandlerLifetime(TimeSpan.FromMinutes(10));

				return services.BuildServiceProvider()
					.GetRequiredService<IHttpClientFactory>();
			}).SingleInstance();


			// Only types whose name ends in Service and that implement IAutoServiceRegister are
			// scanned; the types named in Except are left to the explicit registrations below, and
			// each resolve creates a new instance.
			builder.RegisterAssemblyTypes(modelAssembly)
				.Where(t => t.Name.EndsWith("Service"))
				.Except<IVarastoCentralService>()
				.Except<IManualJobService>()
				.Except<IOAuthService>()
				.AssignableTo<IAutoServiceRegister>()
				// Create service with an interface name (e.g. IXxxService => XxxService)
				.As(t =>
				{
					// A type that implements no interface but IAutoServiceRegister is registered as itself.
					if (t.GetInterfaces().All(i => i.Name == nameof(IAutoServiceRegister))) return t;
					// With several other interfaces only the first one GetInterfaces returns is
					// exposed, e.g. a class implementing IAutoServiceRegister and IFileService
					// resolves as IFileService but not as itself.
					return t.GetInterfaces().First(i => i.Name != nameof(IAutoServiceRegister));
				})
				.InstancePerDependency();

			// Register PluginManager
			builder.RegisterType<VarastoPluginHostService>()
				.As<IVarastoPluginHostService>()
				.SingleInstance();

			builder.RegisterType<OAuthService>()
				.As<IOAuthService>()
				.SingleInstance();

			builder.RegisterType<DbInstanceProviderService>()
				.As<IDbInstanceProviderService>()
				.InstancePerDependency();

			// Picks the identity provider from configuration on each resolve: UserCredentials
			// needs nothing else, while any other value builds DomainIdentityProviderService from
			// the caller's string parameter and the store repository factory.
			builder.Register((c, p) =>
				{
					var configManager = c.Resolve<IVarastoConfigManager>();

					var providerType = configManager.ConnectorSettings.IdentityProvider;
					IIdentityProviderService identityProvider = null;

					if (providerType == IdentityProviderType.UserCredentials)
					{
						identityProvider = new UserCredentialsIdentityProvider();
					}
					else
					{
						var dbConnSetting = p.TypedAs<string>();
						var repositoryFactory = c.Resolve<IRepositoryFactory<IStoreRepository>>();
						identityProvider = new DomainIdentityProviderService(dbConnSetting, configManager, repositoryFactory);
					}
					
					return identityProvider;

				});

			builder.Register((c, p) =>
				{
					var dbConn = p.TypedAs<string>();
					var logger = LogManager.GetLogger(typeof(VarastoCentralGatewayService).FullName);
					var configManager = c.Resolve<IVarastoConfigManager>();
					var disableClientRegistration = configManager.ConnectorSettings.DisableClientRegistration;
					
					var centralGatewayService = c.Resolve<IVarastoCentralGatewayService>();
					var identityProvider = c.Resolve<IIdentityProviderService>(new TypedParameter(typeof(string), dbConn));
					var mediatorService = c.Resolve<IVarastoMediatorService>();
					// With DisableClientRegistration set, no IRegistrationService is resolved and
					// the central service receives null.
					var registrationService = disableClientRegistration ? 
						default(IRegistrationService) : c.Resolve<IRegistrationService>();

					return new VarastoCentralService(dbConn, logger, centralGatewayService, identityProvider, 
						mediatorService, registrationService, configManager);
				})
				.As<IVarastoCentralService>()
				.InstancePerDependency();

			// Like the central service, ManualJobService is built per resolve from a
			// caller-supplied connection string; it gets the factory for central services rather
			// than a single central-service instance.
			builder.Register((c, p) =>
				{
					var dbConn = p.TypedAs<string>();
					var scheduler = c.Resolve<Quartz.IScheduler>();
					var logger = LogManager.GetLogger(typeof(ManualJobService).FullName);
					var fileService = c.Resolve<IFileService>();
					var centralServiceFactory = c.Resolve<IServiceFactory<IVarastoCentralService>>();
					var dbService = c.Resolve<IDbInstanceProviderService>();
					var sevenZipService = c.Resolve<ICompressionService>();
					return new ManualJobService(dbConn, scheduler, logger, fileService, 
						centralServiceFactory, dbService, sevenZipService);
				})
				.As<IManualJobService>()
				.InstancePerDependency();

			// The central-service factory is one shared instance, while the manual-job factory is
			// created anew for each dependency.
			builder.RegisterType<ServiceFactory<IVarastoCentralService>>()
				.As<IServiceFactory<IVarastoCentralService>>()
				.SingleInstance();

			builder.RegisterType<ServiceFactory<IManualJobService>>()
				.As<IServiceFactory<IManualJobService>>()
				.InstancePerDependency();

			builder.RegisterType<VarastoConfigManager>()
				.As<IVarastoConfigManager>()
				.SingleInstance();

			builder.RegisterType<InstanceRegisteredPlugins>()
				.As<IInstanceRegisteredPlugins>()
				.SingleInstance();

		}
	}
	#pragma warning restore CS1591


}
