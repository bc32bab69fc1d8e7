using System;
using Renvovex.Computus.Core;
using Xunit;

namespace Dravodor.Tests
{
    public class ComputusTests
    {
        [Theory]
        // 2025: i = 23, j = 6, so March 22 + 29 days = April 20
        [InlineData(2025, 4, 20)]
        // 1981 and 1954 take the two one-week corrections (April 26 -> 19, April 25 -> 18)
        [InlineData(1981, 4, 19)]
        [InlineData(1954, 4, 18)]
        public void GetEasterDate_gives_the_gregorian_easter_sunday(int year, int month, int day)
        {
            Assert.Equal(new DateTime(year, month, day), Computus.GetEasterDate(year));
        }
    }
}
