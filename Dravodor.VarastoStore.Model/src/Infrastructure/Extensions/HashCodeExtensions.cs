/*
 * Returns any reference-type value's hash code, or 1 when the value is null.
 */
namespace Dravodor.VarastoStore.Model.Infrastructure.Extensions
{
    public static class HashCodeExtensions
    {
        public static int GetNullSafeHashCode<T>(this T value) where T : class =>
        value != null ? value.GetHashCode() : 1;
    }

}
