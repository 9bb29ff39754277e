/*
 * Runs either a self-check mode that writes a text report and sets the exit code, or the control
 * panel, limited to one instance per session by a named mutex. ReadSignal takes the number area
 * from SignalMarker, or the given fallback rectangle when no marker is found. It crops that area,
 * runs OCR on it and moves the found reading's box back into full-image coordinates. Verify checks
 * known signature matches, plain and contrast OCR of a cropped sample, and HUD digit tracking, and
 * it passes only if all of these checks pass.
 */
using System.Drawing.Imaging;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

namespace MiningOverlay;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // "--verify image report" runs the full self-check. "--verify-marker image expected
        // report" tests ReadSignal on one image at height 1440 with an empty fallback.
        if (args is { Length: 3 } && args[0] == "--verify")
        {
            Verify(args[1], args[2]);
            return;
        }
        if (args is { Length: 4 } && args[0] == "--verify-marker")
        {
            using var image = new Bitmap(args[1]);
            var ocr = Desktop.CreateOcr();
            var reading = ReadSignal(ocr, image, 1440, Rectangle.Empty).GetAwaiter().GetResult();
            // The empty fallback means that a missing marker yields no reading, so this passes
            // only when the marker was found and the number text equals the expected argument
            // exactly.
            var numericPassed = reading.value?.value.ToString() == args[2] && reading.marker;
            File.WriteAllText(args[3],
                $"Marker: {reading.marker}\nArea: {reading.area}\n" +
                $"Reading: {reading.value?.value}\nPassed: {numericPassed}");
            Environment.ExitCode = numericPassed ? 0 : 1;
            return;
        }
        // created is false when another instance in this session already holds the mutex, so this
        // one exits at once.
        using var mutex = new Mutex(true, "Local\\StarCitizenMiningOverlay", out var created);
        if (!created) return;
        try { Application.Run(new ControlPanel()); }
        catch (Exception exception) { MessageBox.Show(exception.Message, "Mining Overlay"); }
    }

    /// <summary>
    /// Returns the reading with its box in bitmap coordinates, whether the marker supplied the
    /// area, and the area that was used.
    /// </summary>
    internal static async Task<((int value, Rectangle area)? value, bool marker, Rectangle area)> ReadSignal(
        OcrEngine? engine, Bitmap bitmap, int height,
        Rectangle fallback, CancellationToken cancellation = default)
    {
        var markerArea = SignalMarker.NumberArea(bitmap, height);
        var area = markerArea ?? fallback;
        // With no marker and an empty fallback there is nothing to crop, so OCR is skipped.
        if (area.IsEmpty) return (null, false, area);
        using var crop = bitmap.Clone(area, PixelFormat.Format32bppArgb);
        var reading = Desktop.FindReading(await Desktop.Read(engine, crop, cancellation, false));
        if (reading.HasValue)
        {
            var value = reading.Value;
            // The OCR box is relative to the crop. A box at (10,5) in a crop at (100,50) becomes
            // (110,55), and the tuple copy is written back.
            value.area.Offset(area.Location);
            reading = value;
        }
        return (reading, markerArea is not null, area);
    }

    static void Verify(string image, string report)
    {
        try
        {
            var table = SignatureTable.Load();
            var collisionPassed = table.Match(19200) == "6x Savrilium / 5x Aslarite ?";
            using var bitmap = new Bitmap(image);
            var box = new Profile().Crop(new Rectangle(Point.Empty, bitmap.Size));
            using var sample = bitmap.Clone(box, PixelFormat.Format32bppArgb);
            var ocr = Desktop.CreateOcr() ?? throw new InvalidOperationException("Windows OCR language missing.");
            var result = Desktop.Read(ocr, sample, default, false).GetAwaiter().GetResult();
            var text = result.Text;
            var contrast = Desktop.Read(ocr, sample, default, true).GetAwaiter().GetResult();
            var title = Desktop.IsGameTitle("Star Citizen ") && !Desktop.IsGameTitle("RSI Launcher");
            var numberFound = false;
            var reading = Desktop.FindReading(result);
            if (reading.HasValue && reading.Value.value == 14000)
            {
                var inspector = new HudDigits(sample, reading.Value.area);
                using var black = new Bitmap(sample.Width, sample.Height);
                // Locate must succeed on the sample, fail on an all-black bitmap of the same size,
                // and find ink brighter than .35.
                numberFound = inspector.Locate(sample) && !inspector.Locate(black)
                    && inspector.Ink.GetBrightness() > .35;
            }
            var passed = title && table.Match(12720) == "3x Copper" && table.Match(14000) is null
                && collisionPassed && !SignatureTable.ParseReading("5.0km").HasValue && numberFound;
            // Contrast OCR is checked only when every other check has passed, and it must also
            // read 14000.
            if (passed)
            {
                reading = Desktop.FindReading(contrast);
                passed = reading.HasValue && reading.Value.value == 14000;
            }
            File.WriteAllText(report,
                $"Window title: {title}\nOCR: {text}\nContrast OCR: {contrast.Text}\nHUD tracking and color: {numberFound}\n" +
                $"Copper: {table.Match(12720)}\nCollision: {table.Match(19200)}\nNo match: {table.Match(14000) is null}\nPassed: {passed}");
            Environment.ExitCode = passed ? 0 : 1;
        }
        catch (Exception exception)
        {
            // Any exception becomes the report text and fails the run.
            File.WriteAllText(report, exception.ToString());
            Environment.ExitCode = 1;
        }
    }
}
