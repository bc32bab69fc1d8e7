/*
 * Records a plugin's name, state and optional extra text. It can be built empty and filled later,
 * or set in one call through the second constructor.
 */
namespace Dravodor.VarastoStore.Model
{
    public class PluginLogDto
    {
        public PluginLogDto() { }
        public PluginLogDto(string pluginName,
            PluginState state,
            string additionalInfo = null)
        {
            PluginName = pluginName;
            State = state;
            AdditionalInfo = additionalInfo;
        }

        public string PluginName { get; set; }
        public PluginState State { get; set; }
        public string AdditionalInfo { get; set; }
    }
}
