/*
 * Kinds of tracked value, serialized into each posted entry's Operation.
 */
namespace Dravodor.VarastoStore.AutoUpdaterPlugin.Enum
{
    public enum AutoUpdaterLogOperation
    {
        Version = 1,
        ServiceStatus = 2,
        FrameworkVersion = 3,
        OsVersion = 4,
    }
}
