using System.Collections.Generic;

namespace Dravodor.VarastoStore.AutoUpdaterPlugin.DTO
{
    /// <summary>
    /// Body posted to the server, holding the changed values gathered in one Execute run, in the
    /// order they were checked.
    /// </summary>
    public class AutoUpdaterLogListDto
    {
        public IList<AutoUpdaterLogDto> List { get; set; }

        /// <summary>
        /// Default constructor initializes list
        /// </summary>
        public AutoUpdaterLogListDto()
        {
            List = new List<AutoUpdaterLogDto>();
        }
    }
}
