/*
 * Central-side authorization data for a plugin: a parameters string and the API endpoints the
 * plugin may call.
 */
namespace Dravodor.VarastoStore.Model
{
    using System.Collections.Generic;

    public class PluginCentralAuthorizationDto
    {
        public string Parameters { get; private set; }

        public IEnumerable<ApiAccessDTO> ApiAccess { get; private set; }

        public PluginCentralAuthorizationDto(string parameters, IEnumerable<ApiAccessDTO> apiAccesses)
        {
            this.Parameters = parameters;

            // A null list is replaced by an empty one, so ApiAccess is never null after
            // construction.
            if (apiAccesses != null)
            {
                this.ApiAccess = apiAccesses;
            }
            else
            {
                this.ApiAccess = new List<ApiAccessDTO>();
            }
        }
    }
}
