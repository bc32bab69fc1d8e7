/*
 * Enumerates the domain server types, with SqlServer as the only member.
 */
namespace Dravodor.VarastoStore.Settings
{
    public enum DomainServerType
    {
        /// <summary>
        /// Numbering starts at 1, so an unset value of 0 matches no named member.
        /// </summary>
        SqlServer = 1
    }
}
