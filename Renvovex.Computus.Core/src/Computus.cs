using System;

namespace Renvovex.Computus.Core
{
    /// <summary>
    /// This class calculates date of Easter for given year. 
    /// </summary>
    public static class Computus
    {
        /// <summary>
        /// Gets date of easter.
        /// </summary>
        /// <param name="year">
        /// Year for which the date of Easter is calculated.
        /// </param>
        /// <returns>
        /// Date of Easter in Gregorian calendar. 
        /// </returns>
        public static DateTime GetEasterDate(int year)
        {
            var a = year % 19;
            var b = year % 4;
            var c = year % 7;
            var k = Math.Floor((decimal)year / 100);
            var p = Math.Floor((13 + 8 * k) / 25);
            var q = Math.Floor(k / 4);
            var M = (15 - p + k - q) % 30;
            var N = (4 + k - q) % 7;
            var d = (19 * a + M) % 30;
            var e = (2 * b + 4 * c + 6 * d + N) % 7;

            // Easter is d + e days after March 22. For 2024, d = 4 and e = 5 give March 31. The
            // year must fit DateTime, 1 to 9999.
            var easterSunday = new DateTime(year, 3, 22).AddDays((int)d + (int)e);

            // These two cases would land on April 26, or April 25, so they move back one week;
            // Easter therefore never falls after April 25.
            if ((d == 29 && e == 6) ||
                (d == 28 && e == 6 && (11 * M + 11) % 30 < 19))
            {
                easterSunday = easterSunday.AddDays(-7);
            }

            return easterSunday;
        }
    }
}
