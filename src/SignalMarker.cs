/*
 * Finds a number area in a screenshot by turning pixels into a bright mask, sliding scaled copies
 * of the template over it, and returning a rectangle to the right of the best-scoring match. Scale
 * follows viewport height relative to 1440, tried at three factors. Returns null when no match
 * scores above the starting threshold.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace MiningOverlay;

/// <summary>Finds the signal readout's circular icon by matching a visually stable binary mask.</summary>
static class SignalMarker
{
    // A '#' means the pixel commonly belongs to the circle/ring artwork.
    static readonly string[] Shape =
    [
        "......#####.......",
        ".....#######......",
        "....###...###.....",
        "....##.....##.....",
        "....##.....##.....",
        "....##.....##.....",
        "....###...###.....",
        ".....#######......",
        ".....######.......",
        "......#####.......",
        "......####........",
        ".......###........",
        "........#.........",
        "..................",
        "..#####...#####...",
        "#######...######..",
        "#################.",
        "################..",
        "..#############...",
    ];

    internal static Rectangle? NumberArea(Bitmap image, int viewportHeight)
    {
        var bright = new bool[image.Width * image.Height];
        for (var y = 0; y < image.Height; y++)
            for (var x = 0; x < image.Width; x++)
            {
                var pixel = image.GetPixel(x, y);
                // A pixel is bright only with strong red and green, green at least 33 above blue,
                // and red no more than 8 below green.
                bright[y * image.Width + x] = pixel.R > 122 && pixel.G > 105 && pixel.G - pixel.B > 32 && pixel.R >= pixel.G - 8;
            }

        // Acts as the minimum score; a candidate replaces the result only when strictly higher, so
        // ties keep the earlier one.
        var best = 0.76;
        Rectangle? result = null;
        foreach (var factor in new[] { 1.0, 0.85, 1.15 })
        {
            // Example: viewport 1080 with factor 1.0 gives 0.75, a 14 by 14 window.
            var scale = Math.Clamp(viewportHeight / 1440.0 * factor, 0.5, 2.5);
            var width = (int)Math.Round(Shape[0].Length * scale);
            var height = (int)Math.Round(Shape.Length * scale);
            var artwork = new List<Point>();
            var background = new List<Point>();
            for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++)
                {
                    // Nearest-neighbour sampling; Math.Min keeps the index inside the template
                    // when rounding produces an extra row or column.
                    var source = Shape[Math.Min((int)(y / scale), Shape.Length - 1)][Math.Min((int)(x / scale), Shape[0].Length - 1)];
                    (source == '#' ? artwork : background).Add(new Point(x, y));
                }

            for (var top = 0; top <= image.Height - height; top++)
                for (var left = 0; left <= image.Width - width; left++)
                {
                    // Cheap early exit: the pixel in the second-to-last row at the window's
                    // horizontal centre must be bright before anything is counted.
                    var bottomOffset = top * image.Width + left + (height - 2) * image.Width + width / 2;
                    if (!bright[bottomOffset])
                        continue;

                    var offset = top * image.Width + left;
                    var artworkMatches = artwork.Count(p => bright[offset + p.Y * image.Width + p.X]);
                    // Positions with under 69% of artwork pixels bright are skipped without
                    // computing background matches.
                    if (artworkMatches < artwork.Count * 0.69)
                        continue;

                    var backgroundMatches = background.Count(p => !bright[offset + p.Y * image.Width + p.X]);
                    // Weights artwork 0.65 and background 0.35, so a perfect match scores 1.0.
                    var score = 0.65 * artworkMatches / artwork.Count + 0.35 * backgroundMatches / background.Count;
                    if (score <= best)
                        continue;

                    // Spans scaled x 20 to 66 from the window's left and from 2 below its top to
                    // its bottom, clipped to the image.
                    var candidate = Rectangle.Intersect(new Rectangle(Point.Empty, image.Size),
                        Rectangle.FromLTRB(left + (int)Math.Round(20 * scale), top + (int)Math.Round(2 * scale), left + (int)Math.Round(66 * scale), top + height));
                    // A candidate clipped below 30 by 11 scaled pixels is dropped and does not
                    // raise the best score.
                    if (candidate.Width >= 30 * scale && candidate.Height >= 11 * scale)
                    {
                        best = score;
                        result = candidate;
                    }
                }
        }
        return result;
    }
}
