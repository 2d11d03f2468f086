/*
 * Checks that ManagedBrowser turns an object into the column string id:type and a time into
 * nanoseconds since 1970, and back again, and that strings of other forms give nil or the default
 * time.
 */
using System;
using Xunit;
using Zaltario.UBase;
using Zaltario.UDMAPI;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zaltario.UDMAPI.Tests
{
    public class ConversionTests
    {
        [Fact]
        public void ConvertsColumnStringsBothWays()
        {
            var browser = new ManagedBrowser();
            UObject obj = browser.convert_object("42:udm.Machine");
            Assert.Equal("42", obj.Id.ToString());
            Assert.Equal("udm.Machine", obj.DynamicType.Name);
            Assert.Equal("42:udm.Machine", browser.convert_string(obj));

            // One second plus five 100-nanosecond ticks past 1970: 1,000,000,000 + 500 =
            // 1000000500 nanoseconds.
            DateTime time = new DateTime(1970, 1, 1, 0, 0, 1).AddTicks(5);
            Assert.Equal("1000000500", browser.convert_string(time));
            Assert.Equal(time, browser.convert_datetime("1000000500"));
        }

        [Fact]
        public void TurnsDownStringsOfOtherForms()
        {
            var browser = new ManagedBrowser();
            Assert.True(browser.convert_object("42").Nil());
            Assert.Equal(default(DateTime), browser.convert_datetime("soon"));
        }
    }
}
