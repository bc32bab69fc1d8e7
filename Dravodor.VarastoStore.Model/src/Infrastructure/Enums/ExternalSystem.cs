/*
 * Internal list of external systems, with Unknown as the zero default.
 */
namespace Dravodor.VarastoStore.Model.Infrastructure.Enums;

internal enum ExternalSystem
{
    Unknown,
    VarastoStore,
    Spolem,
    Cbt,
    Hurt,
    Nexterio
}
