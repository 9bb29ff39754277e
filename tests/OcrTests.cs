/*
 * Tests OCR end to end on synthetic frames: the --verify and --verify-marker command lines through
 * their exit codes and reports, FindReading on real recognition output, and HudDigits following a
 * moved number.
 */
using static MiningOverlay.Tests.Harness;

namespace MiningOverlay.Tests;

public class OcrTests
{
    private static string Temporary(string name) => Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}-{name}");

    [Fact]
    public void VerifyPassesOnAGameFrameWithTheNumberAndFailsWithout()
    {
        foreach (var (number, expected) in new[] { ("14,000", 0), ("", 1) })
        {
            string image = Temporary("frame.png"), report = Temporary("report.txt");
            // The default crop at 2048×1152 is 38×17 at (1018, 397), which covers the 11-pixel
            // number drawn at (1017, 397).
            using (var frame = Frame(new(2048, 1152), number, new(1017, 397), 11)) frame.Save(image);
            Assert.Equal(expected, Run("--verify", image, report));
            Assert.Contains($"Passed: {expected == 0}", File.ReadAllText(report));
        }
    }

    [Fact]
    public void VerifyMarkerReadsTheNumberBesideTheMarker()
    {
        string image = Temporary("marker.png"), report = Temporary("report.txt");
        using (var frame = Frame(new(2560, 1440), "12,720", new(1281, 501), 13, new(1260, 500))) frame.Save(image);
        Assert.Equal(0, Run("--verify-marker", image, "12720", report));
        Assert.Contains("Marker: True", File.ReadAllText(report));
        // The same frame checked against 12721 must fail with exit code 1.
        Assert.Equal(1, Run("--verify-marker", image, "12721", report));
    }

    [Fact]
    public async Task FindReadingJoinsANumberSplitInTwoWordsAndSkipsOtherLines()
    {
        var ocr = Desktop.CreateOcr()!;
        // If OCR splits the wide gap into two words, FindReading's joined span "12 720" still
        // parses, and the "Rock ahead" line gives nothing.
        using var image = Frame(new(240, 48), "Rock ahead\n12    720", new(4, 2), 13);
        var reading = Desktop.FindReading(await Desktop.Read(ocr, image, default, false));
        Assert.Equal(12720, reading?.value);
        Assert.InRange(reading!.Value.area.Left, 2, 8);
        Assert.InRange(reading.Value.area.Right, 50, 80);
        using var words = Frame(new(240, 24), "Rock ahead", new(4, 2), 13);
        Assert.Null(Desktop.FindReading(await Desktop.Read(ocr, words, default, false)));
    }

    [Fact]
    public void HudDigitsFollowTheNumberAndRejectAnEmptyCapture()
    {
        using var first = Frame(new(100, 40), "12,720", new(20, 10), 11);
        using var moved = Frame(new(100, 40), "12,720", new(23, 12), 11);
        var digits = new HudDigits(first, new(20, 12, 40, 14));
        Assert.True(digits.Locate(moved));
        // The learnt area (20, 12, 40, 14) centres at (40, 19). The number moved by (3, 2), so the
        // centre becomes (43, 21).
        Assert.Equal(new Point(43, 21), digits.Center);
        Assert.True(digits.Ink.GetBrightness() > .35);
        using var empty = new Bitmap(100, 40);
        Assert.False(digits.Locate(empty));
    }
}
