/*
 * Plain property bag of three strings; every property starts null and nothing validates it.
 */
namespace Dravodor.AutoUpdater.MainModules.FileModules.DTOs
{
    public class AppSettingsMigrationParametersDto
    {
        public string TempAppFolder { get; set; }
        public string OriginAppSettingsLocation { get; set; }
        public string TargetFileName { get; set; }
    }
}
