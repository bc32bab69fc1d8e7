using Dravodor.VarastoStore.PluginInterface;
using System;
using System.Globalization;
using System.IO;

namespace Dravodor.VarastoStore.ExporterPlugins.Services
{
    /// <summary>
    /// Stores the last price date as one round-trip date text in a file per plugin and instance,
    /// e.g. State\Dravodor.VarastoStore.ExporterPlugins.DailyExporterPlugin_1.txt.
    /// </summary>
    public class StateService : IStateService
    {
        private readonly IVarastoHost host;
        private readonly IVarastoPluginV5 plugin;
        private readonly string statePath;

        public StateService(IVarastoPluginV5 plugin, IVarastoHost host, string instanceName = "1")
        {
            this.host = host;
            this.plugin = plugin;
            this.statePath = Path.Combine("State", $"{plugin.Name}_{instanceName}.txt");
        }

        /// <summary>
        /// Null when no date was saved yet or the file cannot be read.
        /// </summary>
        public DateTime? GetLastDateForPrice()
        {
            try
            {
                if (!File.Exists(statePath)) return null;
                return DateTime.ParseExact(File.ReadAllText(statePath).Trim(), "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }
            catch (Exception e)
            {
                host.LogError(plugin, "Nie udało się odczytać stanu cen.", e);
                return null;
            }
        }

        public bool SaveLastDateForPrice(DateTime date)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(statePath));
                File.WriteAllText(statePath, date.ToString("o", CultureInfo.InvariantCulture));
                return true;
            }
            catch (Exception e)
            {
                host.LogError(plugin, "Nie udało się zapisać stanu cen.", e);
                return false;
            }
        }
    }
}
