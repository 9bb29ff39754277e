using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

namespace MiningOverlay;

/// <summary>The Windows desktop as the overlay sees it: OCR, the foreground window and hotkeys.</summary>
internal static class Desktop
{
    /// <summary>HUD crops are a few dozen pixels high, so they are enlarged this much before OCR.</summary>
    private const int OcrScale = 4;

    [StructLayout(LayoutKind.Sequential)] private struct RECT { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X, Y; }
    [DllImport("user32.dll")] internal static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] internal static extern bool UnregisterHotKey(nint window, int id);
    [DllImport("user32.dll")] internal static extern nint GetForegroundWindow();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(nint window, StringBuilder text, int count);
    [DllImport("user32.dll")] private static extern bool GetClientRect(nint window, out RECT rect);
    [DllImport("user32.dll")] private static extern bool ClientToScreen(nint window, ref POINT point);

    internal static bool IsGameTitle(string title) => title.Trim() == "Star Citizen";

    /// <summary>The client area of the game's window in screen pixels; empty for any other window.</summary>
    internal static Rectangle GameFrame(nint window)
    {
        var title = new StringBuilder(256);
        if (window == 0 || GetWindowText(window, title, title.Capacity) == 0 || !IsGameTitle(title.ToString())) return Rectangle.Empty;
        var origin = new POINT();
        if (!GetClientRect(window, out var client) || !ClientToScreen(window, ref origin)) return Rectangle.Empty;
        return new(origin.X, origin.Y, client.Right - client.Left, client.Bottom - client.Top);
    }

    /// <summary>Null when no OCR language is installed.</summary>
    internal static OcrEngine? CreateOcr() => OcrEngine.TryCreateFromUserProfileLanguages();

    /// <summary>With contrast, bright pixels become black and the rest white before reading.</summary>
    internal static async Task<OcrResult> Read(OcrEngine? engine, Bitmap image, CancellationToken cancellation, bool contrast)
    {
        if (engine is null) throw new InvalidOperationException("Windows OCR language missing.");
        using var scaled = new Bitmap(image.Width * OcrScale, image.Height * OcrScale, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(scaled))
        {
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.DrawImage(image, new Rectangle(Point.Empty, scaled.Size));
        }
        var data = scaled.LockBits(new(Point.Empty, scaled.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        var pixels = new byte[data.Stride * data.Height];
        Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
        scaled.UnlockBits(data);
        if (contrast)
            for (var i = 0; i < pixels.Length; i += 4)
            {
                var ink = Math.Max(pixels[i], Math.Max(pixels[i + 1], pixels[i + 2])) > 110 ? (byte)0 : (byte)255;
                pixels[i] = pixels[i + 1] = pixels[i + 2] = ink; pixels[i + 3] = 255;
            }
        using var bitmap = SoftwareBitmap.CreateCopyFromBuffer(pixels.AsBuffer(), BitmapPixelFormat.Bgra8, scaled.Width, scaled.Height);
        return await engine.RecognizeAsync(bitmap).AsTask(cancellation).ConfigureAwait(false);
    }

    /// <summary>
    /// The first line, or run of words in a line, that is a signal reading, with its box in the
    /// pixels of the bitmap that was read.
    /// </summary>
    internal static (int value, Rectangle area)? FindReading(OcrResult result)
    {
        foreach (var line in result.Lines)
            for (var first = 0; first < line.Words.Count; first++)
                for (var last = line.Words.Count - 1; last >= first; last--)
                {
                    var words = line.Words.Skip(first).Take(last - first + 1).ToList();
                    if (SignatureTable.ParseReading(string.Join(" ", words.Select(word => word.Text))) is not { } value) continue;
                    var box = words.Select(word => word.BoundingRect)
                        .Select(rect => Rectangle.FromLTRB((int)(rect.X / OcrScale), (int)(rect.Y / OcrScale),
                            (int)Math.Ceiling((rect.X + rect.Width) / OcrScale), (int)Math.Ceiling((rect.Y + rect.Height) / OcrScale)))
                        .Aggregate(Rectangle.Union);
                    return (value, box);
                }
        return null;
    }
}
