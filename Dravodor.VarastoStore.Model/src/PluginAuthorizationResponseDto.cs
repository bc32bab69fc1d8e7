/*
 * Wraps the list of per-plugin authorization answers. The list may be null.
 */
namespace Dravodor.VarastoStore.Model
{
    using System.Collections.Generic;

    public class PluginAuthorizationResponseDto
    {
        public IEnumerable<PluginAuthorizationResponseDetailsDto> List { get; set; }
    }
}
