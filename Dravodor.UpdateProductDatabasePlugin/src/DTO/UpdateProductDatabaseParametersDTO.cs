/*
 * Holds seven optional integer settings, each a nullable field behind a property whose getter
 * substitutes a fixed default when the field is null, so JSON input may omit any setting.
 */
using Newtonsoft.Json;

namespace Dravodor.UpdateProductDatabasePlugin.DTO
{
    public class UpdateProductDatabaseParametersDTO
    {
        /// <summary>
        /// JsonIgnore keeps the fields out of serialization, so only the properties are read and
        /// written, and serializing writes the defaults for unset fields.
        /// </summary>
        [JsonIgnore]
        private int? getBarcodesTimeLimit;
        /// <summary>
        /// Reads 1200 (20 * 60) when unset; assigning null, including an explicit JSON null,
        /// restores the default, so the getter never returns null.
        /// </summary>
        public int? GetBarcodesTimeLimit { get => getBarcodesTimeLimit ?? 20 * 60;
            set => getBarcodesTimeLimit = value; }

        [JsonIgnore]
        private int? getBarcodesFromDBTimeout;
        public int? GetBarcodesFromDBTimeout { get => getBarcodesFromDBTimeout ?? 5 * 60;
            set => getBarcodesFromDBTimeout = value; }

        [JsonIgnore]
        private int? sendBarcodesTimeLimit;
        public int? SendBarcodesTimeLimit { get => sendBarcodesTimeLimit ?? 10 * 60;
            set => sendBarcodesTimeLimit = value; }

        [JsonIgnore]
        private int? importDataFromCentralTimeLimit;
        public int? ImportDataFromCentralTimeLimit { get => importDataFromCentralTimeLimit ?? 30 * 60;
            set => importDataFromCentralTimeLimit = value; }

        [JsonIgnore]
        private int? importToDbTimeout;
        public int? ImportToDbTimeout { get => importToDbTimeout ?? 10 * 60;
            set => importToDbTimeout = value; }

        [JsonIgnore]
        private int? waitBeforeFirstRequest;
        /// <summary>
        /// Both wait settings default to 60.
        /// </summary>
        public int? WaitBeforeFirstRequest { get => waitBeforeFirstRequest ?? 60;
            set => waitBeforeFirstRequest = value; }

        [JsonIgnore]
        private int? waitBeforeNextRequests;
        public int? WaitBeforeNextRequests { get => waitBeforeNextRequests ?? 60;
            set => waitBeforeNextRequests = value; }
    }
}
