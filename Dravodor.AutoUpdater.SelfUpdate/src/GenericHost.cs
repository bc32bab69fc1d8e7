/*
 * Keeps named values in a thread-safe in-memory dictionary for the updater modules, and logs
 * through an ILogger built from the given factory. Set methods insert or replace an entry and log
 * the change, hiding the value in the protected variant. Typed reads convert stored values on the
 * way out. Context methods put the context and an underscore before the name and then call the
 * plain methods, so a blank context reaches the plain name and all entries share one dictionary.
 */
using Dravodor.AutoUpdater.Interface;

using Microsoft.Extensions.Logging;

using System;
using System.Collections.Concurrent;

namespace Dravodor.AutoUpdater.SelfUpdate
{
    public class GenericHost : IAutoUpdaterHost
    {
        private readonly ILogger<GenericHost> logger;
        /// <summary>
        /// Keys use the default string comparer, so they are case-sensitive, and a null name makes
        /// the dictionary throw ArgumentNullException.
        /// </summary>
        private readonly ConcurrentDictionary<String, Object> properties = new ConcurrentDictionary<string, object>();


        public GenericHost(ILoggerFactory loggerFactory)
        {
            logger = loggerFactory.CreateLogger<GenericHost>();
        }

        /// <summary>
        /// Returns null both for a missing name and for a name stored with a null value, so callers
        /// cannot tell these two cases apart.
        /// </summary>
        public object GetProperty(string name)
        {
            if (properties.TryGetValue(name, out object value))
                return value;

            return null;
        }

        public T GetProperty<T>(string name)
        {
            var value = GetProperty(name);
            // A missing name yields default(T), which is null for Nullable<T>; a stored value that
            // already is a T is returned as it is.
            if (value == null) return default(T);
            if (value is T typedValue) return typedValue;

            // Other values go through Convert.ChangeType to T (to its underlying type for
            // Nullable<T>); a value that is not IConvertible throws InvalidCastException here.
            return (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
        }

        public void SetProperty(string name, object value)
        {
            // AddOrUpdate inserts a new name or overwrites an existing one, and the old value is
            // dropped without being disposed, unlike in RemoveProperty.
            properties.AddOrUpdate(name, value, (oldkey, oldvalue) => value);
            Log(LogLevel.Information, $"Property '{name}' is set to '{value}'");
        }

        public void SetPropertyProtected(string name, object value)
        {
            properties.AddOrUpdate(name, value, (oldkey, oldvalue) => value);
            Log(LogLevel.Information, $"Property '{name}' is set to '******' (protected)");

        }

        public void Register(IAutoUpdaterModule module)
        {
            return;
        }

        internal void Log(LogLevel logLevel, String message)
        {
            logger.Log(logLevel, message);
        }

        public void SetContextProperty(string propertyContext, string name, object value)
        {
            if (String.IsNullOrWhiteSpace(propertyContext))
            {
                SetProperty(name, value);
                return;
            }

            SetProperty(GetContextKey(propertyContext, name), value);
        }

        public object GetContextProperty(string propertyContext, string name)
        {
            if (String.IsNullOrWhiteSpace(propertyContext))
            {
                return GetProperty(name);
            }

            return GetProperty(GetContextKey(propertyContext, name));            
        }

        public T GetContextProperty<T>(string propertyContext, string name)
        {
            if (String.IsNullOrWhiteSpace(propertyContext))
            {
                return this.GetProperty<T>(name);
            }

            return this.GetProperty<T>(GetContextKey(propertyContext, name));
        }

        public void RemoveContextProperty(string propertyContext, string name)
        {
            if (String.IsNullOrWhiteSpace(propertyContext))
            {
                RemoveProperty(name);
                return;
            }

            RemoveProperty(GetContextKey(propertyContext, name));
        }

        /// <summary>
        /// Builds the stored key: context "update" and name "Version" give "update_Version", which
        /// is also the key that SetProperty("update_Version", ...) writes.
        /// </summary>
        static string GetContextKey(string propertyContext, string name)
        {
            return string.Format("{0}_{1}", propertyContext, name);
        }

        private void RemoveProperty(string property)
        {
            // When TryRemove fails, the out value is null, so the disposal check below is skipped
            // and only this log line is written.
            if (!this.properties.TryRemove(property, out object value))
            {
                Log(LogLevel.Information, string.Format("Unable to remove parameter: {0}", property));
            }

            // A removed value that implements IDisposable is disposed here, so the host owns the
            // disposable values it stores and callers must not use them after removal.
            if (value is IDisposable disposable)
            {
                disposable.Dispose();
                Log(LogLevel.Information, string.Format("Parameter: {0} disposed.", property));
            }

        }
    }
}
