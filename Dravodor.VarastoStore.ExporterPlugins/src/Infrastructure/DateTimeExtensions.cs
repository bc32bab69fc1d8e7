using System;

namespace Dravodor.VarastoStore.ExporterPlugins.Infrastructure
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// Midnight of the first day of the date's month.
        /// </summary>
        public static DateTime GetFirstDayOfMonth(this DateTime date)
        {
            return new DateTime(date.Year, date.Month, 1, 0, 0, 0, date.Kind);
        }
    }
}
