/*
 * Checks VndNumberParser.TryParse on price strings with dot or comma grouping, decimal parts, a
 * million word, a currency word and a minus sign. It also checks when a dot reads as a decimal
 * point and rejects input that holds no number.
 */
using GalvoFen.Services;
using Xunit;

namespace GalvoFen.Tests.Data;

public class VndNumberParserTests
{
    [Theory]
    [InlineData("62.400.000", 62400000)]
    [InlineData("62,400,000.00", 62400000)]
    [InlineData("62.400.000,00", 62400000)]
    [InlineData("6,8 triệu", 6800000)]
    [InlineData("62.000 vnđ", 62000)]
    [InlineData("-1.500", -1500)]
    public void Parses_price_strings_of_every_region(string raw, double expected)
    {
        Assert.True(VndNumberParser.TryParse(raw, out var v));
        Assert.Equal(expected, v, 6);
    }

    [Fact]
    public void A_dot_after_more_than_three_digits_is_a_decimal_point()
    {
        // Four digits before the dot rule out a thousands separator, so 1234.567 keeps its
        // fraction.
        Assert.True(VndNumberParser.TryParse("1234.567", out var v));
        Assert.Equal(1234.567, v, 6);
    }

    [Theory]
    [InlineData("")]
    [InlineData("abc")]
    [InlineData(null)]
    public void Rejects_what_is_not_one_number(string? raw)
    {
        Assert.False(VndNumberParser.TryParse(raw, out _));
    }
}
