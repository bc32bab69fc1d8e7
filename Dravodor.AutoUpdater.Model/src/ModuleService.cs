/*
 * Finds module classes in the plugin DLLs of a folder, registers the required ones in an Autofac
 * container and runs them by name. It also acts as the host whose property store the modules
 * share. LoadModules must run before RunModule, because it builds both the container and the
 * name-to-type list that GetModuleInfo and RunModule read. Each run resolves its module in a fresh
 * lifetime scope and hands it the logger factory and this service as host. Properties live in one
 * case-insensitive concurrent dictionary; the context variants prefix the key with a context
 * string, so all the values of one run can be removed, and disposed, together.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Autofac;
using Dravodor.AutoUpdater.Model.Entities;
using Microsoft.Extensions.Logging;
using System.IO;
using System.Linq;
using System.Reflection;
using Dravodor.AutoUpdater.Interface;

namespace Dravodor.AutoUpdater.Model
{
    public class ModuleService : IModuleService, IAutoServiceRegister
    {
        private const string MODULE_NAME_PROPERTY = "Name";
        private readonly ILogger<ModuleService> logger;
        private readonly ILoggerFactory loggerFactory;
        /// <summary>
        /// Keys compare with InvariantCultureIgnoreCase, so "Version" and "VERSION" address the
        /// same property. Values may be any object, including disposables that RemoveProperty
        /// disposes later.
        /// </summary>
        private readonly ConcurrentDictionary<string, object> properties;

        private ContainerBuilder moduleContainerBuilder;
        /// <summary>
        /// Replaced by each LoadModules call and null until the first one, which is why RunModule
        /// throws if it is called before loading.
        /// </summary>
        private IContainer moduleContainer;

        /// <summary>
        /// Holds the name and type of each module registered in the current container; lookups
        /// match the exact, case-sensitive name.
        /// </summary>
        private readonly List<ModuleInfo> registeredModules = new List<ModuleInfo>();


        public ModuleService(ILogger<ModuleService> logger, ILoggerFactory loggerFactory)
        {
            this.logger = logger;
            this.loggerFactory = loggerFactory;
            properties = new ConcurrentDictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
        }


        public void SetProperty(string name, object value)
        {
            // Adds or overwrites, so the last write wins.
            properties.AddOrUpdate(name, value, (oldkey, oldvalue) => value);
            logger.LogInformation("Property '{0}' is set to '{1}'", name, value);
        }

        /// <summary>
        /// Writes to the same store as SetProperty; only the log line differs, and it masks the
        /// value.
        /// </summary>
        public void SetPropertyProtected(string name, object value)
        {
            properties.AddOrUpdate(name, value, (oldkey, oldvalue) => value);
            logger.LogInformation("Property '{0}' is set to '******' (protected)", name);
        }

        /// <summary>
        /// Returns null both for an absent key and for a key stored with a null value.
        /// </summary>
        public object GetProperty(string name)
        {
            if (properties.TryGetValue(name, out var value))
            {
                return value;
            }
            return null;
        }

        /// <summary>
        /// A missing or null value gives default(T), so an int property that is absent reads as 0
        /// and an int? one as null. Otherwise the value goes through Convert.ChangeType (to the
        /// underlying type for a nullable T), which throws when the stored type cannot be
        /// converted.
        /// </summary>
        public T GetProperty<T>(string name)
        {
            var value = GetProperty(name);
            if (value == null)
                return default(T);
            return (T) Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
        }

        public bool IsModuleRegistered(string moduleName)
        {
            return registeredModules.Any(p => p.Name == moduleName);
        }

        public bool LoadModules(string path, IEnumerable<string> requiredModules)
        {
            // Starts from an empty registry, so a module loaded by an earlier call survives only
            // if it is required again.
            registeredModules.Clear();

            moduleContainerBuilder = new ContainerBuilder();
            // Disposes the previous container, if there is one, before the new set of modules is
            // built.
            moduleContainer?.Dispose();

            // Scans only the top directory, and only files matching Dravodor.AutoUpdater.*.dll;
            // one file may add several modules.
            var files = Directory.GetFiles(path, "Dravodor.AutoUpdater.*.dll");
            foreach (var file in files)
            {
                AddModules(file, requiredModules);
            }

            // Built once, after all files are scanned; any later change to the modules needs a new
            // LoadModules call.
            moduleContainer = moduleContainerBuilder.Build();

            var result = true;
            // Logs every required name that has no registered module, not just the first. For
            // example, required {A, B, C} with only B found logs A and C and returns false.
            foreach (var moduleName in requiredModules.Where(moduleName => GetModuleInfo(moduleName) == null))
            {
                result = false;
                logger.LogError("Missing required module {0}", moduleName);
            }

            return result;
        }

        public ModuleInfo GetModuleInfo(string moduleName)
        {
            return registeredModules.FirstOrDefault(p => p.Name == moduleName);
        }

        /// <summary>
        /// Throws when LoadModules has never run and returns false for an unregistered name. It
        /// also returns false when the resolved object is not an IAutoUpdaterModule; otherwise it
        /// passes on the module's own result.
        /// </summary>
        public bool RunModule(string moduleName, string jsonParameters, string propertyContext)
        {
            if (moduleContainer == null)
            {
                throw new InvalidOperationException("Module container is not set");
            }
            var moduleInfo = GetModuleInfo(moduleName);
            if (moduleInfo == null)
            {
                return false;
            }

            var result = false;
            // Each call opens its own lifetime scope, so with InstancePerLifetimeScope every run
            // gets a new module instance, and Autofac disposes the disposable components it
            // created here when the scope ends.
            using (var scope = moduleContainer.BeginLifetimeScope())
            {
                if (scope.Resolve(moduleInfo.ModuleType) is IAutoUpdaterModule module)
                {
                    module.SetLoggerFactory(loggerFactory);
                    // Gives the module this service, with its property methods, as its host.
                    module.Host = this;
                    result = module.Execute(jsonParameters, propertyContext);
                }
            }
            return result;
        }

        /// <summary>
        /// Looks for concrete classes that implement IAutoUpdaterModule and expose a Name property,
        /// and registers those whose name is in the required list.
        /// </summary>
        private void AddModules(string fileName, IEnumerable<string> requiredModules)
        {
            try
            {
                var assembly = Assembly.LoadFrom(fileName);
                if (assembly != null)
                {
                    var typeModuleInterface = typeof(IAutoUpdaterModule);
                    foreach (var moduleType in assembly.GetTypes().Where(p => typeModuleInterface.IsAssignableFrom(p) && p.IsClass && !p.IsAbstract))
                    {
                        var property = moduleType.GetProperty(MODULE_NAME_PROPERTY);
                        if (property != null)
                        {
                            // Creates a throwaway instance only to read Name, so each module class
                            // needs a public parameterless constructor; the instances that
                            // actually run come from the container.
                            var instanceModule = Activator.CreateInstance(moduleType);

                            var moduleName = property.GetValue(instanceModule) as string;
                            // Compares the name exactly and case-sensitively against the required
                            // names.
                            if (requiredModules.Any(p => moduleName.Equals(p)))
                            {
                                // When two files define the same module name, the first one
                                // scanned keeps the registration and the later ones are only
                                // logged.
                                if (!this.IsModuleRegistered(moduleName))
                                {
                                    this.moduleContainerBuilder.RegisterType(moduleType).AsSelf().InstancePerLifetimeScope();
                                    this.registeredModules.Add(new ModuleInfo {Name = moduleName, ModuleType = moduleType});

                                    logger.LogInformation("Module {0} registered", moduleName);
                                }
                                else
                                {
                                    logger.LogWarning("Module {0} (located in {1}) was already registered. ", moduleName, fileName);
                                }
                            }
                            else
                            {
                                logger.LogInformation("Module {0} ignored - not in procedure", moduleName);
                            }
                        }
                    }
                }
            }
            catch (BadImageFormatException)
            {
                // skip not valid formated dll
            }
        }

        /// <summary>
        /// Example: context "abc" and name "Version" give the key "abc_Version".
        /// </summary>
        private static string GetContextKey(string propertyContext, string name)
        {
            return string.Format("{0}_{1}", propertyContext, name);
        }

        /// <summary>
        /// Removes the global key when the context is blank, and the prefixed key otherwise.
        /// </summary>
        public void RemoveContextProperty(string propertyContext, string name)
        {
            if (string.IsNullOrWhiteSpace(propertyContext))
            {
                RemoveProperty(name);
                return;
            }

            RemoveProperty(GetContextKey(propertyContext, name));
        }

        public void SetContextProperty(string propertyContext, string name, object value)
        {
            // A blank context (null, empty or whitespace) falls back to the plain global key, so
            // the value is not scoped and RemoveParametersFromContext will not remove it.
            if (string.IsNullOrWhiteSpace(propertyContext))
            {
                SetProperty(name, value);
                return;
            }

            SetProperty(GetContextKey(propertyContext, name), value);
        }

        public object GetContextProperty(string propertyContext, string name)
        {
            if (string.IsNullOrWhiteSpace(propertyContext))
            {
                return GetProperty(name);
            }

            return GetProperty(GetContextKey(propertyContext, name));
        }

        public T GetContextProperty<T>(string propertyContext, string name)
        {
            if (string.IsNullOrWhiteSpace(propertyContext))
            {
                return GetProperty<T>(name);
            }

            return GetProperty<T>(GetContextKey(propertyContext, name));
        }

        /// <summary>
        /// Removes every property whose key starts with the context followed by an underscore, and
        /// disposes any that are disposable. A blank context removes nothing, so global properties
        /// are never cleared here.
        /// </summary>
        public void RemoveParametersFromContext(string propertyContext)
        {
            if (string.IsNullOrWhiteSpace(propertyContext))
            {
                return;
            }
            var prefix = $"{propertyContext}_";
            // ConcurrentDictionary.Keys returns a snapshot, so removing entries inside the loop
            // does not disturb the enumeration. The StartsWith test is case-sensitive, unlike the
            // dictionary's own key comparison.
            foreach (var key in properties.Keys.Where(p => p.StartsWith(prefix)))
            {
                RemoveProperty(key);
            }
        }

        public void RemoveProperty(string property)
        {
            // A missing key is logged as an error but does not throw; value is then null, so
            // nothing is disposed.
            if (!properties.TryRemove(property, out var value))
            {
                logger.LogError("Unable to remove parameter: {0}", property);
            }

            // Disposes removed values that implement IDisposable, so no caller should keep using
            // such an object once its property has been removed.
            if (value is IDisposable disposable)
            {
                disposable.Dispose();
                logger.LogInformation("Parameter: {0} disposed.", property);
            }
        }
    }
}
