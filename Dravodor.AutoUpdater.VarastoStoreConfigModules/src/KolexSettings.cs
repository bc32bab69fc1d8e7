/*
 * Carries Kolex identifiers from the database, credentials from the encrypted data file and the
 * instance id, and is itself the JSON shape written to and read from that file.
 */
namespace Dravodor.AutoUpdater.VarastoStoreConfigModules
{
    using System;
 
    public class KolexSettings
    {
        public string PsId { get; set; }
        public string Nip { get; set; }
        public bool IsKolexEnabled { get; set; }
        public string KolexServer { get; set; }
        public string KolexWsUser { get; set; }
        public string KolexWsPass { get; set; }
        public string KolexWsUrl { get; set; }
        public string KolexDbUser { get; set; }
        public string KolexDbPass { get; set; }
        /// <summary>
        /// Stays null until a GUID is parsed from the instance id file.
        /// </summary>
        public Guid? InstanceId { get; set; }
    }
}
