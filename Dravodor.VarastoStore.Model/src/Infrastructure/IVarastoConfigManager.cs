/*
 * Contract exposing the current connector settings and a call to reload them.
 */
namespace Dravodor.VarastoStore.Model.Infrastructure
{
    public interface  IVarastoConfigManager
    {
        Dravodor.VarastoStore.Settings.ConnectorSettings ConnectorSettings { get; }
        void ReloadConfiguration();
    }
}
