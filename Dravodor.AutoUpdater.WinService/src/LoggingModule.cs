/*
 * Registers a Microsoft.Extensions.Logging factory backed by NLog, a logger for the Default
 * category and generic ILogger<T> loggers, all as single instances.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using NLog.Extensions.Logging;

namespace Dravodor.AutoUpdater.WinService
{
    public class LoggingModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.Register<ILoggerFactory>(ctx =>
            {
                return LoggerFactory.Create(b =>
                {
                    // Clearing the providers first leaves NLog as the only one, so Microsoft
                    // logging goes to the same targets as the service's NLog loggers.
                    b.ClearProviders();
                    b.AddNLog();

                });

            }).As<ILoggerFactory>().SingleInstance();

            builder.Register(ctx => ctx.Resolve<ILoggerFactory>().CreateLogger("Default")).As<ILogger>().SingleInstance();

            builder.RegisterGeneric(typeof(Logger<>)).As(typeof(ILogger<>)).SingleInstance();

            builder.Register(ctx => ctx.Resolve<ILoggerFactory>().CreateLogger("Default")).As<ILogger>().SingleInstance();
        }
    }
}
