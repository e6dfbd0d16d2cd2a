/*
 * Checks that SecondsToTimeConverter renders a second count as minutes and two-digit seconds, with
 * any minus sign before the minutes and null as empty text.
 */
using System.Globalization;
using PelriVan;
using Xunit;

namespace PelriVan.Tests;

// The recoup grid shows each suite's time left through SecondsToTimeConverter.
public class RecoupTimeTests
{
    [Fact]
    public void Seconds_show_as_minutes_and_padded_seconds_with_the_sign_outside()
    {
        var c = new SecondsToTimeConverter();
        Assert.Equal("0:05", c.Convert(5, typeof(string), null!, CultureInfo.InvariantCulture));
        // 65 seconds is one minute and five, and the sign goes in front of both: -1:05.
        Assert.Equal("-1:05", c.Convert(-65, typeof(string), null!, CultureInfo.InvariantCulture));
        Assert.Equal("", c.Convert(null!, typeof(string), null!, CultureInfo.InvariantCulture));
    }
}
