using System;

namespace Dravodor.VarastoStore.ExporterPlugins.Services
{
    /// <summary>
    /// Keeps the date of the last price export ("CE") between runs.
    /// </summary>
    public interface IStateService
    {
        DateTime? GetLastDateForPrice();
        bool SaveLastDateForPrice(DateTime date);
    }
}
