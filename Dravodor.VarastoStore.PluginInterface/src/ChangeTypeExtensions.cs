using System;
using System.Globalization;

namespace Dravodor.VarastoStore.PluginInterface
{
    public static class ChangeTypeExtensions
    {
        /// <summary>
        /// Null input gives default(T), so 0, false or null. An empty string gives the same for any
        /// target except string, and a non-string converted to string goes through Convert.ToString
        /// with the culture.
        /// </summary>
        public static T ChangeType<T>(this object value, CultureInfo cultureInfo)
        {
            var targetType = typeof(T);

            if (value == null)
            {
                return default;
            }

            if (value is string) // source type is string.
            {
                if ((Nullable.GetUnderlyingType(targetType) ?? targetType) == typeof(Guid) && (string)value != string.Empty) // target type is guid (or guid?).
                {
                    // Convert.ChangeType cannot produce a Guid, so non-empty strings are parsed with
                    // the Guid constructor, which throws on malformed text.
                    return (new Guid(Convert.ToString(value, cultureInfo))).ChangeType<T>(cultureInfo);
                }

                if ((string)value == string.Empty && targetType != typeof(string)) // source is empty & target is not string (value types, reference types except string.)
                {
                    return ((object)null).ChangeType<T>(cultureInfo);
                }
            }
            else //source type is not string.
            {
                if (typeof(T) == typeof(string)) // target type is string.
                {
                    return Convert.ToString(value, cultureInfo).ChangeType<T>(cultureInfo);
                }
            }

            // Convert.ChangeType cannot target Nullable<>, so it converts to the underlying type.
            return (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(targetType) ?? targetType, cultureInfo);
        }

        /// <summary>
        /// Uses the current culture, so "1,5" or "1.5" parse differently depending on the machine's
        /// settings.
        /// </summary>
        public static T ChangeType<T>(this object value)
        {
            return ChangeType<T>(value, CultureInfo.CurrentCulture);
        }
    }
}
