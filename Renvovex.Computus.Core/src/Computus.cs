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
            var d = Math.Floor((decimal)year / 100);
            var e = Math.Floor((13 + 8 * d) / 25);
            var f = Math.Floor(d / 4);
            var g = (15 - e + d - f) % 30;
            var h = (4 + d - f) % 7;
            var i = (19 * a + g) % 30;
            var j = (2 * b + 4 * c + 6 * i + h) % 7;

            // Easter is i + j days after March 22. For 2024, i = 4 and j = 5 give March 31. The
            // year must fit DateTime, 1 to 9999.
            var easterSunday = new DateTime(year, 3, 22).AddDays((int)i + (int)j);

            // These two cases would land on April 26, or April 25, so they move back one week;
            // Easter therefore never falls after April 25.
            if ((i == 29 && j == 6) ||
                (i == 28 && j == 6 && (11 * g + 11) % 30 < 19))
            {
                easterSunday = easterSunday.AddDays(-7);
            }

            return easterSunday;
        }
    }
}
