/*
 * Integer error codes for a missing plugin and an unknown user.
 */
namespace Dravodor.VarastoStore.Model
{
    public static class CentralErrorCodes
    {
        public const int UnableToFindPlugin = 5000;
        public const int UserNotFound = 5001;
    }
}
