/*
 * Checks two helpers that need no database: Codebar's check-digit rule, and PinYin conversion
 * under the zh-CN culture.
 */
using System.Globalization;
using System.Threading;
using CalvaZa.IIMS;
using CalvaZa.Marc;
using Xunit;

namespace CalvaZa.Tests
{
    public class BuildTests
    {
        [Fact]
        public void CodebarVerifyChecksTheCheckDigit()
        {
            // odd positions doubled, digits summed: 2+6+1+5+9+2 = 25; even positions 2+4+6+8+0 = 20; 45 -> 10-5 = 5
            Assert.True(Codebar.Verify("123456789015"));
            Assert.False(Codebar.Verify("123456789016"));
            // Eleven digits are rejected; the valid codes have twelve.
            Assert.False(Codebar.Verify("12345678901"));
        }

        [Fact]
        public void PinYinUnderChineseCulture()
        {
            // The thread culture is saved here and restored in finally, so later tests on this
            // thread keep their own.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("zh-CN");
            try
            {
                Assert.Equal("Zhong Guo a", PinYin.ExecConvertStrToPy("中国a"));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
