/*
 * Plain holder of four settable string settings, with no validation or logic.
 */
namespace Dravodor.AutoUpdater.VarastoStoreConfigModules {
    internal class KolexConfigDTO {
        public string InstanceId { get; set; }
        public string Host { get; set; }
        public string NIP { get; set; }
        public string PsId { get; set; }

        /// <summary>
        /// Leaves every property null until a caller assigns it.
        /// </summary>
        public KolexConfigDTO() {
        }
    }
}
