/*
 * Creates one service per instance name on first request through the supplied factory and returns
 * the same object afterwards. GetDefaultService uses DbInstanceProviderService.DefaultName as that
 * name.
 */
namespace Dravodor.VarastoStore.Model
{
    using System;
    using System.Collections.Generic;

    public class ServiceFactory<T> : IServiceFactory<T>
    {
        private readonly string defaultInstanceName;
        private readonly Func<string, T> factory;
        private readonly Dictionary<string, T> instances;
        private readonly object dictLock = new object();

        public ServiceFactory(Func<string, T> factory)
        {
            this.instances = new Dictionary<string, T>();
            this.factory = factory;

            defaultInstanceName = DbInstanceProviderService.DefaultName;
        }

        public T GetDefaultService()
        {
            return this.GetService(defaultInstanceName);
        }

        public T GetService(string instanceName)
        {
            // The check, the creation and the read share one lock, so the factory runs at most
            // once per name. If the factory throws, nothing is stored and the next call tries
            // again.
            lock (dictLock)
            {
                if (!instances.ContainsKey(instanceName))
                {
                    instances.Add(instanceName, this.factory(instanceName));
                }

                return instances[instanceName];
            }
        }
    }
}
