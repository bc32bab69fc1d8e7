// Stand-in for Autofac.Extras.Quartz (QuartzAutofacFactoryModule): registers a Quartz scheduler
// factory, the scheduler and a job factory that builds jobs in an Autofac lifetime scope.
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Threading;
using System.Threading.Tasks;
using Quartz;
using Quartz.Impl;
using Quartz.Spi;

namespace Autofac.Extras.Quartz
{
    public class QuartzAutofacFactoryModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.Register(c => new AutofacJobFactory(c.Resolve<ILifetimeScope>()))
                .As<IJobFactory>().SingleInstance();
            builder.Register(c => new AutofacSchedulerFactory(c.Resolve<IJobFactory>()))
                .As<ISchedulerFactory>().SingleInstance();
            builder.Register(c => c.Resolve<ISchedulerFactory>().GetScheduler().GetAwaiter().GetResult())
                .As<IScheduler>().SingleInstance().ExternallyOwned();
        }
    }

    /// <summary>Scheduler factory with a scheduler name of its own, whose schedulers use the Autofac job factory.</summary>
    public class AutofacSchedulerFactory : StdSchedulerFactory
    {
        private readonly IJobFactory jobFactory;

        public AutofacSchedulerFactory(IJobFactory jobFactory)
            : base(new NameValueCollection
            {
                ["quartz.scheduler.instanceName"] = "AutofacScheduler-" + Guid.NewGuid().ToString("N"),
                ["quartz.threadPool.maxConcurrency"] = "10"
            })
        {
            this.jobFactory = jobFactory;
        }

        public override async Task<IScheduler> GetScheduler(CancellationToken cancellationToken = default)
        {
            var scheduler = await base.GetScheduler(cancellationToken).ConfigureAwait(false);
            scheduler.JobFactory = jobFactory;
            return scheduler;
        }
    }

    /// <summary>Resolves each job in a new lifetime scope, disposed when Quartz returns the job.</summary>
    public class AutofacJobFactory : IJobFactory
    {
        private readonly ILifetimeScope rootScope;
        private readonly ConcurrentDictionary<IJob, ILifetimeScope> scopes = new ConcurrentDictionary<IJob, ILifetimeScope>();

        public AutofacJobFactory(ILifetimeScope rootScope)
        {
            this.rootScope = rootScope;
        }

        public IJob NewJob(TriggerFiredBundle bundle, IScheduler scheduler)
        {
            // The job scope begins without a tag, unlike Autofac.Extras.Quartz, whose job factory
            // tags each job scope with the module's LifetimeScopeName, so services registered with
            // InstancePerMatchingLifetimeScope for that tag cannot be resolved in this scope.
            var scope = rootScope.BeginLifetimeScope();
            try
            {
                var job = (IJob)scope.Resolve(bundle.JobDetail.JobType);
                scopes[job] = scope;
                return job;
            }
            catch (Exception ex)
            {
                scope.Dispose();
                throw new SchedulerException($"Job '{bundle.JobDetail.Key}' of type {bundle.JobDetail.JobType} could not be resolved", ex);
            }
        }

        public void ReturnJob(IJob job)
        {
            if (job != null && scopes.TryRemove(job, out var scope))
            {
                scope.Dispose();
            }
        }
    }
}
