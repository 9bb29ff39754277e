// Stand-in for Windows' OCR API (Windows.Media.Ocr, Windows.Graphics.Imaging, Windows.Foundation,
// Windows.Storage.Streams), which these machines lack: the members the program calls, shaped as the
// Windows API. The engine hands the pixels to Debian's tesseract (packages tesseract-ocr and
// tesseract-ocr-eng) and builds the lines and words, with their boxes, from the TSV it prints.
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public readonly record struct Rect(double X, double Y, double Width, double Height);

    public interface IAsyncOperation<TResult>
    {
        Task<TResult> AsTask(CancellationToken cancellation);
    }

    internal sealed class AsyncOperation<TResult>(Func<CancellationToken, TResult> work) : IAsyncOperation<TResult>
    {
        public Task<TResult> AsTask(CancellationToken cancellation) => Task.Run(() => work(cancellation), cancellation);
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer { }

    internal sealed class ArrayBuffer(byte[] bytes) : IBuffer
    {
        internal byte[] Bytes { get; } = bytes;
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] source) => new ArrayBuffer(source);
    }
}

namespace Windows.Graphics.Imaging
{
    public enum BitmapPixelFormat { Bgra8 = 87 }

    public sealed class SoftwareBitmap : IDisposable
    {
        private readonly byte[] pixels;
        private SoftwareBitmap(byte[] pixels, int width, int height) { this.pixels = pixels; PixelWidth = width; PixelHeight = height; }
        public int PixelWidth { get; }
        public int PixelHeight { get; }

        /// <summary>
        /// The format argument is ignored and the bytes are kept as given, whereas Windows reads
        /// the buffer according to the format.
        /// </summary>
        public static SoftwareBitmap CreateCopyFromBuffer(IBuffer source, BitmapPixelFormat format, int width, int height) =>
            new((byte[])((ArrayBuffer)source).Bytes.Clone(), width, height);

        internal void SavePng(string path)
        {
            using var image = new Bitmap(PixelWidth, PixelHeight, PixelFormat.Format32bppArgb);
            var data = image.LockBits(new(0, 0, PixelWidth, PixelHeight), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            Marshal.Copy(pixels, 0, data.Scan0, PixelWidth * PixelHeight * 4);
            image.UnlockBits(data);
            image.Save(path, ImageFormat.Png);
        }

        /// <summary>
        /// Dispose does nothing here, unlike the Windows SoftwareBitmap, which releases its pixel
        /// buffer.
        /// </summary>
        public void Dispose() { }
    }
}

namespace Windows.Media.Ocr
{
    public sealed class OcrWord(string text, Rect boundingRect)
    {
        public string Text { get; } = text;
        public Rect BoundingRect { get; } = boundingRect;
    }

    public sealed class OcrLine(IReadOnlyList<OcrWord> words)
    {
        public IReadOnlyList<OcrWord> Words { get; } = words;
        public string Text => string.Join(" ", Words.Select(word => word.Text));
    }

    public sealed class OcrResult(IReadOnlyList<OcrLine> lines)
    {
        public IReadOnlyList<OcrLine> Lines { get; } = lines;
        public string Text => string.Join(" ", Lines.Select(line => line.Text));
    }

    public sealed class OcrEngine
    {
        private OcrEngine() { }

        /// <summary>Null when tesseract or its English data is missing.</summary>
        public static OcrEngine? TryCreateFromUserProfileLanguages()
        {
            // Only tesseract's English data counts here, while Windows checks the languages of the
            // user's profile.
            try { return Tesseract(["--list-langs"], default).Split('\n').Any(line => line.Trim() == "eng") ? new() : null; }
            catch (Win32Exception) { return null; }
        }

        public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap) => new AsyncOperation<OcrResult>(cancellation =>
        {
            var file = Path.Combine(Path.GetTempPath(), $"ocr-{Guid.NewGuid():N}.png");
            try
            {
                bitmap.SavePng(file);
                // TSV columns: level, page, block, paragraph, line, word, left, top, width, height,
                // confidence, text; level 5 rows are words.
                var words = Tesseract([file, "stdout", "--psm", "6", "tsv"], cancellation).Split('\n').Skip(1)
                    .Select(row => row.TrimEnd('\r').Split('\t'))
                    .Where(cells => cells.Length == 12 && cells[0] == "5" && cells[11].Trim().Length > 0);
                return new OcrResult(words.GroupBy(cells => (cells[2], cells[3], cells[4]))
                    .Select(line => new OcrLine(line.Select(cells => new OcrWord(cells[11].Trim(),
                        new Rect(double.Parse(cells[6]), double.Parse(cells[7]), double.Parse(cells[8]), double.Parse(cells[9])))).ToList()))
                    .ToList());
            }
            finally { File.Delete(file); }
        });

        private static string Tesseract(string[] arguments, CancellationToken cancellation)
        {
            var start = new ProcessStartInfo("tesseract", string.Join(" ", arguments.Select(argument => $"\"{argument}\"")))
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using var process = Process.Start(start)!;
            process.ErrorDataReceived += (_, _) => { };
            process.BeginErrorReadLine();
            using (cancellation.Register(() => { try { process.Kill(); } catch (InvalidOperationException) { } }))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                cancellation.ThrowIfCancellationRequested();
                return output;
            }
        }
    }
}
