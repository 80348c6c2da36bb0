/*
 * Checks the byte-size and duration text helpers under the invariant culture, so that decimals use
 * a period.
 */
using System;
using System.Globalization;
using System.Threading;
using Xunit;

namespace SelveNor.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void MessageMasksGetTheirArguments()
        {
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            // 1572864 is 1.5 × 1048576, so it shows as 1.5 MB with one decimal.
            Assert.Equal("1.5 MB", Utils.BytesToString(1572864, 1, 1));
            Assert.Equal("2.00 KB", Utils.BytesToString(2048, 0, 2));
            Assert.Equal("1024 bytes", Utils.GetFileSize(1024));
            Assert.Equal("2 min 5 sec.", Utils.ToString(TimeSpan.FromSeconds(125)));
            // For 3:04:05 the seconds are dropped once hours are shown.
            Assert.Equal("3 h 4 min.", Utils.ToString(new TimeSpan(3, 4, 5)));
        }
    }
}
