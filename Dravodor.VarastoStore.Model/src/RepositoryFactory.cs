namespace Dravodor.VarastoStore.Model
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Caches one repository per instance name and creates each on first request through the
    /// supplied delegate.
    /// </summary>
    public class RepositoryFactory<T> : IRepositoryFactory<T>
    {
        private readonly string defaultInstanceName;
        private readonly Func<string, T> factory;
        private readonly Dictionary<string, T> instances;
        private readonly object dictLock = new object();

        public RepositoryFactory(Func<string, T> factory)
        {
            this.instances = new Dictionary<string, T>();
            this.factory = factory;

            defaultInstanceName = DbInstanceProviderService.DefaultName;
        }

        public T GetDefaultRepository()
        {
            return this.GetRepository(defaultInstanceName);
        }

        /// <summary>
        /// The check, the add and the read share one lock, so the factory runs at most once per
        /// name and no read meets another thread's add.
        /// </summary>
        public T GetRepository(string name)
        {
            lock (dictLock)
            {
                if (!instances.ContainsKey(name))
                {
                    instances.Add(name, this.factory(name));
                }
                return instances[name];
            }
        }
    }
}
