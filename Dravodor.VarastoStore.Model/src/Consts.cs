/*
 * Groups string constants: configuration key names for the wholesale send schedule, its timeout,
 * package size, product database update schedule and timeout, and disabling the wholesale send
 * job, plus a default cron expression and a key for cron instructions.
 */
namespace Dravodor.VarastoStore.Model
{
    public static class Consts
    {
        [System.Obsolete("To be deleted")]
        public static class VarastoStoreAppSettings
        {
            [System.Obsolete("To be deleted")]
            public const string ResponsesFolder = "Responses";
        }
        public static class VarastoCentral
        {
            public const string CronStoreSendWholesaleDataConfig = "CronStoreSendWholesaleDataConfig";

            public const string TimeoutStoreSendWholesale = "TimeoutStoreSendWholesale";

            public const string NumberOfRecordInPackageForStore = "NumberOfRecordInPackageForStore";

            /// <summary>
            /// In Quartz cron order (seconds, minutes, hours, day of month, month, day of week,
            /// year), this fires at second 0 of minute 0 of every hour, every day.
            /// </summary>
            public const string DefaultCron = "0 0 0/1 1/1 * ? *";
            
            public const string FixedCronUpdateProductDatabase = "FixedCronUpdateProductDatabaseConfig";

            public const string TimeoutStoreUpdateProductDatabase = "TimeoutStoreUpdateProductDatabase";

            public const string DisableWholesaleSendJob = "DisableWholesaleSendJob";
        }

        public static class AuthServer
        {
            public const string CronInstruction = "iConnector_CronInstruction";
        }
    }
}
