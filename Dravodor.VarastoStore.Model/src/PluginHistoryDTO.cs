/*
 * Pairs a plugin name with its PluginState; the empty constructor leaves both at their defaults,
 * to be set through the properties.
 */
using Dravodor.VarastoStore.Model.PluginManagement.DTOs;

namespace Dravodor.VarastoStore.Model
{
    public class PluginHistoryDTO
    {
        public PluginHistoryDTO()
        {
        }

        public PluginHistoryDTO(string pluginName, PluginState state)
        {
            PluginName = pluginName;
            State = state;
        }

        public string PluginName { get; set; }
        public PluginState State { get; set; }


    }
}
