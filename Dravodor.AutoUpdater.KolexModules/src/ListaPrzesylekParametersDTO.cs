/*
 * Input for the download module; UseLegacySaveMethod selects local base64 writing over the
 * client's own save.
 */
using System;

namespace Dravodor.AutoUpdater.KolexModules
{
    public class ListaPrzesylekParametersDTO : KolexDTO
    {
        public string ApplicationId { get; set; }
        public string TempFolder { get; set; }
        public bool UseLegacySaveMethod { get; set; }
        public string PackageType { get; set; }
    }
}
