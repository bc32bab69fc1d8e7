namespace Dravodor.VarastoStore.PluginInterface
{
    internal static class StringExtensions
    {
        /// <summary>
        /// Truncate the string if length is over the given limit.
        /// Otherwise returns original.
        /// </summary>
        public static string Truncate(this string input, int maxLength)
        {
            if (input == null) return null;
            // Strings exactly maxLength long take the Substring path and come back with the same
            // content, so the result never exceeds maxLength.
            if (input.Length < maxLength) return input;

            // A negative maxLength makes Substring throw ArgumentOutOfRangeException.
            return input.Substring(0, maxLength);
        }
    }
}
