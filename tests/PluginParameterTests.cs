using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Dravodor.VarastoStore.PluginInterface;
using Xunit;

namespace Dravodor.Tests
{
    /// <summary>
    /// Checks GetParameterValue against each ValueType the plugins declare.
    /// </summary>
    public class PluginParameterTests
    {
        /// <summary>
        /// A minimal plugin that exposes the protected GetParameterValue for a parameter named "P".
        /// </summary>
        private sealed class Plugin : VarastoPluginAbstractV5
        {
            protected override string GetAuthKey() => null;
            public override Task<bool> Execute(string connectionString, IList<Parameter> parameters, CancellationToken cancellationToken) => Task.FromResult(true);
            public override IList<Parameter> GetParameters() => new List<Parameter>();
            public T Read<T>(IList<Parameter> parameters) => GetParameterValue<T>(parameters, "P");
        }

        /// <summary>
        /// The generic argument comes from a runtime Type, so reflection is needed. Exceptions then
        /// arrive wrapped in TargetInvocationException.
        /// </summary>
        private static object Read(ParameterValueType valueType, string value, string defaultValue, Type asType) =>
            typeof(Plugin).GetMethod(nameof(Plugin.Read)).MakeGenericMethod(asType)
                .Invoke(new Plugin(), new object[] { new List<Parameter> { new Parameter { Name = "P", ValueType = valueType, Value = value, DefaultValue = defaultValue } } });

        // The value types the plugins declare, each read as the type the plugin reads it as.
        public static IEnumerable<object[]> Readable => new[]
        {
            new object[] { ParameterValueType.Memo, "{\"a\":1}", null, "{\"a\":1}" },      // 002 ConnectionString-like text
            new object[] { ParameterValueType.Text, null, @"C:\AutoUpdater", @"C:\AutoUpdater" }, // 008, default value
            new object[] { ParameterValueType.String, "CE;SPRZ", null, "CE;SPRZ" },        // 003, 018
            new object[] { ParameterValueType.Int, null, "20000", 20000 },                  // 002, 009
            new object[] { ParameterValueType.Numeric, "1700000000000", null, 1700000000000L }, // 002 Timestamp
            new object[] { ParameterValueType.Bool, "true", null, true },                   // 003
            new object[] { ParameterValueType.DateTime, "2024-01-31", null, new DateTime(2024, 1, 31) }, // 003
        };

        /// <summary>
        /// Rows with a null Value expect DefaultValue to be parsed instead.
        /// </summary>
        [Theory]
        [MemberData(nameof(Readable))]
        public void GetParameterValue_reads_each_value_type_the_plugins_declare(ParameterValueType valueType, string value, string defaultValue, object expected)
        {
            // The boxed expected value picks the type: 20000 reads as int, 1700000000000L as long.
            Assert.Equal(expected, Read(valueType, value, defaultValue, expected.GetType()));
        }

        [Theory]
        [InlineData(ParameterValueType.Numeric, typeof(int))]
        [InlineData(ParameterValueType.Int, typeof(long))]
        [InlineData(ParameterValueType.Memo, typeof(int))]
        public void GetParameterValue_refuses_a_type_other_than_the_declared_one(ParameterValueType valueType, Type asType)
        {
            // There is no widening or narrowing. Numeric as int and Int as long both throw
            // ArgumentException.
            var e = Assert.Throws<TargetInvocationException>(() => Read(valueType, "1", null, asType));
            Assert.IsType<ArgumentException>(e.InnerException);
        }
    }
}
