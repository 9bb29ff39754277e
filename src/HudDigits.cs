namespace MiningOverlay;

/// <summary>
/// The look of the HUD's digits, learnt from one capture, so that they can be found again in later
/// captures while OCR has no fresh reading.
/// </summary>
internal sealed class HudDigits
{
    /// <summary>How far, summed over R, G and B, a pixel may be from the ink and still be ink.</summary>
    private const int Tolerance = 150;
    private readonly bool[,] mask;
    private readonly int inkCount;

    public HudDigits(Bitmap image, Rectangle area)
    {
        area.Intersect(new Rectangle(Point.Empty, image.Size));
        Center = new(area.X + area.Width / 2, area.Y + area.Height / 2);
        // The ink is the mean colour of the pixels brighter than halfway between the area's darkest
        // and brightest.
        var pixels = Enumerable.Range(0, area.Width * area.Height).Select(i => image.GetPixel(area.X + i % area.Width, area.Y + i / area.Width)).ToList();
        var threshold = pixels.Count == 0 ? 0 : (pixels.Min(pixel => pixel.GetBrightness()) + pixels.Max(pixel => pixel.GetBrightness())) / 2;
        var ink = pixels.Where(pixel => pixel.GetBrightness() > threshold).DefaultIfEmpty(Color.Black).ToList();
        Ink = Color.FromArgb((int)ink.Average(pixel => pixel.R), (int)ink.Average(pixel => pixel.G), (int)ink.Average(pixel => pixel.B));
        mask = new bool[area.Width, area.Height];
        for (var i = 0; i < pixels.Count; i++)
            if (IsInk(pixels[i])) { mask[i % area.Width, i / area.Width] = true; inkCount++; }
    }

    /// <summary>The digits' centre in the last capture's pixels.</summary>
    public Point Center { get; private set; }
    public Color Ink { get; }

    /// <summary>
    /// Searches the whole capture for the place that matches the learnt digits best. Found when 80%
    /// of the digits' pixels and 80% of all pixels agree there; Center then moves to it.
    /// </summary>
    public bool Locate(Bitmap image)
    {
        int width = mask.GetLength(0), height = mask.GetLength(1);
        if (inkCount == 0 || width > image.Width || height > image.Height) return false;
        var ink = new bool[image.Width, image.Height];
        for (var y = 0; y < image.Height; y++)
            for (var x = 0; x < image.Width; x++) ink[x, y] = IsInk(image.GetPixel(x, y));
        double best = 0; Point? found = null;
        for (var top = 0; top + height <= image.Height; top++)
            for (var left = 0; left + width <= image.Width; left++)
            {
                int inkMatches = 0, agreements = 0;
                for (var y = 0; y < height; y++)
                    for (var x = 0; x < width; x++)
                    {
                        if (ink[left + x, top + y] != mask[x, y]) continue;
                        agreements++; if (mask[x, y]) inkMatches++;
                    }
                var score = (double)agreements / (width * height);
                if (inkMatches >= inkCount * .8 && score >= .8 && score > best) { best = score; found = new(left + width / 2, top + height / 2); }
            }
        if (found is { } center) Center = center;
        return found is not null;
    }

    private bool IsInk(Color pixel) => Math.Abs(pixel.R - Ink.R) + Math.Abs(pixel.G - Ink.G) + Math.Abs(pixel.B - Ink.B) < Tolerance;
}
