/*
 * String helpers that take the file name from a path and cut text to a length.
 */
using System;

namespace Dravodor.VarastoStore.Model
{
    public static class StringExtensions
    {
        /// <summary>
        /// Keeps the text after the last slash or backslash. For example, a/b\c.txt gives c.txt and
        /// dir/ gives an empty string. Null, blank and separator-free text is returned whole.
        /// </summary>
        public static string GetVarastoFileName(this string src)
        {
            if (string.IsNullOrWhiteSpace(src))
            {
                return src;
            }

            var lastIndex = src.LastIndexOfAny(new char[] { '/', '\\' });

            if (lastIndex >= 0)
            {
                return src.Substring(lastIndex + 1);
            }

            return src;
        }

        /// <summary>
        /// Null and empty are returned unchanged. Otherwise the first maxLength characters are
        /// kept, so abcdef with 3 gives abc.
        /// </summary>
        public static string Truncate(this string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value)) return value;
            return value.Length <= maxLength ? value : value.Substring(0, maxLength);
        }
    }
}
