namespace Dravodor.VarastoStore.Model
{
    using System;
    using System.Globalization;

    /// <summary>
    /// Culture-aware conversion of loosely typed values into T, with extra handling for null,
    /// strings, Guids and nullable targets.
    /// </summary>
    public static class ChangeTypeExtensions
    {
        public static T ChangeType<T>(this object value, CultureInfo cultureInfo)
        {
            var t = typeof(T);

            // Return null when converting null values
            if (value == null)
            {
                // Null input gives default(T), so null for reference and nullable types and zero
                // for value types.
                return default;
            }
            // Convert string to basic values
            else if (value is string)
            {
                // Convert string to Guid value
                if ((Nullable.GetUnderlyingType(t) ?? t) == typeof(Guid) && (value as string) != string.Empty)
                {
                    // Guid cannot go through Convert.ChangeType, so a non-empty string is parsed
                    // into a Guid first (for Guid or Guid?); a malformed string throws FormatException.
                    return ChangeType<T>(new Guid(Convert.ToString(value, cultureInfo)), cultureInfo);
                }
                // If the string is empty, Guid, decimal, and float should return the default of the data type
                else if ((value as string) == string.Empty && t != typeof(string))
                {
                    // An empty string aimed at a non-string type is treated as null, so it yields
                    // default(T) instead of a parse exception.
                    return ChangeType<T>(null, cultureInfo);
                }
            }

            // Convert values to string
            else if (typeof(T) == typeof(string))
            {
                // Any non-string value converts to string with the given culture, so for example
                // 1.5 becomes "1,5" under a Polish culture.
                return ChangeType<T>(Convert.ToString(value, cultureInfo), cultureInfo);
            }

            // If the receiving type is nullable, get the underlying type
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                // Convert.ChangeType cannot target Nullable<>, so conversion goes to the
                // underlying type; for example "5" to int? becomes 5.
                t = Nullable.GetUnderlyingType(t);
            }

            // Return values that are IConvertible
            if ((t as IConvertible) != null || t.IsValueType && !t.IsEnum)
            {
                // Enums are left out here because Convert.ChangeType cannot produce an enum type;
                // they fall to the direct cast below.
                return (T)Convert.ChangeType(value, t, cultureInfo);
            }

            // Otherwise cast the value directly
            else
            {
                return (T)value;
            }
        }

        /// <summary>
        /// Same conversion using the current thread culture, so decimal separators follow the
        /// machine's settings.
        /// </summary>
        public static T ChangeType<T>(this object value)
        {
            return value.ChangeType<T>(CultureInfo.CurrentCulture);
        }
    }
}
