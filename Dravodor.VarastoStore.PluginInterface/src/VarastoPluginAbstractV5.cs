/*
 * Base class for V5 plugins, where subclasses supply GetAuthKey, Execute and GetParameters. Host
 * must be set before Initialize, which records the instance name and registers with the host. The
 * log helpers then prefix that name, and LogError also keeps a short error text for
 * LastErrorMessage. GetParameterValue checks a parameter's declared value type against the
 * requested type before converting its text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Dravodor.VarastoStore.PluginInterface
{
    /// <summary>
    /// Abstract class to be inherited when developing V5 plugins.
    /// This is an easier and recommended way to develop plugins.
    /// </summary>
    public abstract class VarastoPluginAbstractV5 : IVarastoPluginV5
    {
        /// <summary>
        /// Null until LogError first runs; protected so subclasses can also set or clear it.
        /// </summary>
        protected string _lastErrorMessage;

        protected abstract string GetAuthKey();

        public virtual string Name
        {
            get { return GetType().FullName; }
        }

        /// <summary>
        /// Returns the last error as string if it exists. Return null otherwise.
        /// </summary>
        public virtual string LastErrorMessage
        {
            get { return _lastErrorMessage; }
        }

        protected string InstanceName { get; private set; }

        public IVarastoHost Host { get; set; }

        public virtual bool Initialize(string instanceName)
        {
            // Without a host the call fails early and InstanceName stays unset.
            if (Host == null) return false;

            // Set before registering, so it stays set even if registration returns false.
            InstanceName = instanceName;
            // The object overload of Register is used, because this type does not implement
            // IVarastoPlugin.
            return Host.Register(this, GetAuthKey(), InstanceName);
        }


        public abstract Task<bool> Execute(string connectionString, IList<Parameter> parameters, CancellationToken cancellationToken);

        /// <summary>
        /// Returns parameters this plugin uses
        /// </summary>
        public abstract IList<Parameter> GetParameters();

        /// <summary>
        /// LogDebug with instance name added to message
        /// </summary>
        protected void LogDebug(string message)
        {
            // Host is dereferenced directly, so logging before Host is assigned throws; instance
            // Main with message done logs as Main: done.
            Host.LogDebug(this, $"{InstanceName}: {message}");
        }

        /// <summary>
        /// LogInfo with instance name added to message
        /// </summary>
        protected void LogInfo(string message)
        {
            Host.LogInfo(this, $"{InstanceName}: {message}");
        }


        /// <summary>
        /// LogWarning with instance name added to message
        /// </summary>
        protected void LogWarning(string message)
        {
            Host.LogWarning(this, $"{InstanceName}: {message}");
        }

        /// <summary>
        /// LogError with instance name added to message
        /// </summary>
        protected void LogError(string message, Exception exception = null)
        {
            // Kept without the instance prefix: message Load failed with exception text timeout
            // gives Load failed:timeout, a null exception leaves a trailing colon, and text of
            // 1000 characters or more is cut to 1000.
            _lastErrorMessage = $"{message}:{exception?.Message}".Truncate(1000);
            Host.LogError(this, $"{InstanceName}: {message}", exception);
        }

        protected T GetParameterValue<T>(IList<Parameter> parameters, string name, T defaultValue = default(T))
        {
            if (parameters == null) throw new ArgumentNullException(nameof(parameters));
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentNullException(nameof(name));

            // Names match exactly and case-sensitively; with duplicates only the first counts.
            var parameter = parameters.FirstOrDefault(p => p.Name == name);

            if (parameter == null)
            {
                // A missing parameter returns the caller's default without any type check.
                return defaultValue;
            }

            var targetType = typeof(T);

            // T must equal the mapped type exactly, so reading an Int parameter as long or int?
            // throws ArgumentException.
            ValidateType(parameter.ValueType, targetType);

            // An empty Value is not null, so it does not fall back to DefaultValue; ChangeType
            // then turns it into default(T), e.g. 0 for int rather than defaultValue.
            var value = parameter.Value ?? parameter.DefaultValue;
            if (value == null)
            {
                return defaultValue;
            }

            // Conversion uses the current culture, so decimal and DateTime text is read by the
            // running thread's culture.
            return ChangeTypeExtensions.ChangeType<T>(value);
        }

        protected void SetParameterValue(IList<Parameter> parameters, string name, string value)
        {
            if (parameters == null) throw new ArgumentNullException(nameof(parameters));
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentNullException(nameof(name));

            var parameter = parameters.FirstOrDefault(p => p.Name == name);

            if (parameter == null)
            {
                // Unlike GetParameterValue, a missing name throws here, and no value type check is
                // made.
                throw new ArgumentException("Unable to find parameter " + name);
            }

            parameter.Value = value;
        }

        private void ValidateType(ParameterValueType valueType, Type toType)
        {
            var type = GetTargetType(valueType);

            if (type != toType)
            {
                throw new ArgumentException($"Given type {toType} is not valid with defined value type: {type}");
            }
        }

        private static Type GetTargetType(ParameterValueType valueType)
        {
            Type returnType = null;
            // Memo, Text and Numeric land in the String and Int64 cases; an unset ValueType of 0
            // reaches default and throws.
            switch (valueType)
            {
                case ParameterValueType.Bool:
                    returnType = typeof(bool);
                    break;

                case ParameterValueType.Int:
                    returnType = typeof(int);
                    break;

                case ParameterValueType.Int64:
                    returnType = typeof(long);
                    break;

                case ParameterValueType.Decimal:
                    returnType = typeof(decimal);
                    break;

                case ParameterValueType.String:
                    returnType = typeof(string);
                    break;

                case ParameterValueType.DateTime:
                    returnType = typeof(DateTime);
                    break;

                default:
                    throw new NotImplementedException($"Not implemented value type {valueType}");
            }

            return returnType;
        }
    }
}
