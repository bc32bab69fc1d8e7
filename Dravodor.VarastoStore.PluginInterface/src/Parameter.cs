/*
 * Describes one V5 plugin parameter: GetParameterValue reads Value, falling back to DefaultValue,
 * after checking ValueType, and SetParameterValue overwrites Value.
 */
using System.Diagnostics;

namespace Dravodor.VarastoStore.PluginInterface
{
    /// <summary>
    /// Varasto Plugin V5 parameter
    /// </summary>
    [DebuggerDisplay("{Name}: {Value} (default: {DefaultValue})")]
    public class Parameter
    {
        public string Name { get; set; }

        public string DisplayName { get; set; }

        public string Description { get; set; }

        public string Value { get; set; }

        public string DefaultValue { get; set; }

        /// <summary>
        /// Memo, Text and Numeric share values with String and Int64, so they map alike.
        /// </summary>
        public ParameterValueType ValueType { get; set; }

        public bool ReadOnly { get; set; }

        public bool Visable { get; set; }

        public ParameterTypes Type { get; set; }
    }
}
