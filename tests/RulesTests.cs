/*
 * Checks the signature table's matching and reading parser and the profile's crop arithmetic with
 * fixed numbers.
 */
namespace MiningOverlay.Tests;

public class RulesTests
{
    [Fact]
    public void MatchNamesOneOreTwoAsADoubtMoreAsManyOrNone()
    {
        var table = SignatureTable.Load();
        // 12720 is three times Copper's 4240, while seven times that value is not matched.
        Assert.Equal("3x Copper", table.Match(12720));
        Assert.Equal("6x Savrilium / 5x Aslarite ?", table.Match(19200));
        Assert.Null(table.Match(14000));
        Assert.Null(table.Match(4240 * 7));
        // 600 is a multiple of 100, 200 and 300 alike, so more than two candidates give the
        // generic answer.
        Assert.Equal("Multiple matches ?", new SignatureTable("test", 6, [new("A", 100), new("B", 200), new("C", 300)]).Match(600));
    }

    [Theory]
    [InlineData("12,720", 12720)]
    [InlineData(" 14000. ", 14000)]
    [InlineData("999", null)]
    [InlineData("5.0km", null)]
    [InlineData("123456789", null)]
    public void ParseReadingTakesOnlyASignalNumber(string text, int? expected) => Assert.Equal(expected, SignatureTable.ParseReading(text));

    [Fact]
    public void CropScalesTheBoxIntoTheFrameAndKeepsAtLeastAPixel()
    {
        Assert.Equal(new Rectangle(1018, 397, 38, 17), new Profile().Crop(new(0, 0, 2048, 1152)));
        // Zero-size fractions are raised to a 1×1 box at 10 + 200 × .5 and 20 + 400 × .5.
        Assert.Equal(new Rectangle(110, 220, 1, 1), new Profile(.5, .5, 0, 0).Crop(new(10, 20, 200, 400)));
    }
}
