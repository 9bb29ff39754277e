/*
 * Runs every test body, one at a time, on a single STA thread with a WinForms synchronization
 * context. Settings are redirected to a fresh temporary folder when the module loads. The helpers
 * reach private members by reflection, pump messages while waiting, press keys with xdotool, draw
 * synthetic game frames and run the program's Main to collect its exit code.
 */
using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// The compiler recognises this attribute by its full name, so declaring it here is enough for
    /// Sandbox to run when the test assembly loads.
    /// </summary>
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace MiningOverlay.Tests
{
    internal static class Harness
    {
        /// <summary>Settings go to a folder of the tests' own (LocalApplicationData is XDG_DATA_HOME under Mono).</summary>
        [ModuleInitializer]
        internal static void Sandbox() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), $"overlay-tests-{Guid.NewGuid():N}"));

        private static readonly System.Collections.Concurrent.BlockingCollection<Action> Work = StartUiThread();

        /// <summary>One UI thread for all tests, as Mono's WinForms marshals async continuations to the first one.</summary>
        private static System.Collections.Concurrent.BlockingCollection<Action> StartUiThread()
        {
            var work = new System.Collections.Concurrent.BlockingCollection<Action>();
            var thread = new Thread(() =>
            {
                // Continuations posted to this context run only when this thread handles messages,
                // which Pump does.
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                // Blocks until a test is queued, and runs each test to the end before taking the
                // next.
                foreach (var test in work.GetConsumingEnumerable()) test();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        /// <summary>Runs a test on the UI thread with a fresh settings file, closes its forms and rethrows its failure.</summary>
        internal static void OnUiThread(Action test)
        {
            Exception? failure = null;
            using var done = new ManualResetEventSlim();
            Work.Add(() =>
            {
                // Deleting the file first means no test sees settings that another test saved.
                try { File.Delete(Settings.PathOnDisk); test(); }
                catch (Exception exception) { failure = exception; }
                finally { foreach (var form in Application.OpenForms.Cast<Form>().ToList()) form.Close(); done.Set(); }
            });
            done.Wait();
            if (failure is not null) throw new Exception(failure.Message, failure);
        }

        internal static ControlPanel ShowPanel()
        {
            var panel = new ControlPanel();
            panel.Show();
            // Waits up to five seconds for the private status label to get text.
            Pump(() => ((Label)Field(panel, "status")).Text.Length > 0);
            return panel;
        }

        /// <summary>Handles the UI thread's messages until the condition holds or the time is up.</summary>
        internal static bool Pump(Func<bool> condition, int milliseconds = 5000)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds) return false;
                // DoEvents handles the queued messages, including posted continuations, with 10 ms
                // between checks.
                Application.DoEvents(); Thread.Sleep(10);
            }
            return true;
        }

        internal static object Field(object owner, string name) =>
            owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner)!;

        /// <summary>
        /// Searches depth first: each child is returned if it is a T with that text, and otherwise
        /// searched in turn. Gives null when nothing matches.
        /// </summary>
        internal static T Find<T>(Control root, string text) where T : Control =>
            root.Controls.Cast<Control>().Select(control => control is T match && control.Text == text ? match : Find<T>(control, text)).FirstOrDefault(found => found is not null)!;

        /// <summary>
        /// Calls a protected Control method, such as OnClick, to raise its event without real
        /// input.
        /// </summary>
        internal static void Raise(Control control, string method, EventArgs arguments) =>
            typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(control, [arguments]);

        /// <summary>
        /// Sends a real key press such as "ctrl+shift+m" to the X display and waits for xdotool to
        /// exit.
        /// </summary>
        internal static void Key(string combination) => System.Diagnostics.Process.Start("xdotool", $"key {combination}")!.WaitForExit();

        /// <summary>A dark game frame with the number in the HUD's amber and, when asked, the signal marker.</summary>
        internal static Bitmap Frame(Size size, string number, Point at, float pixels, Point? marker = null)
        {
            var frame = new Bitmap(size.Width, size.Height);
            using var graphics = Graphics.FromImage(frame);
            using var ink = new SolidBrush(Color.FromArgb(246, 208, 126));
            using var font = new Font("DejaVu Sans Condensed", pixels, GraphicsUnit.Pixel);
            graphics.Clear(Color.FromArgb(12, 16, 22));
            if (marker is { } corner)
            {
                var shape = (string[])typeof(SignalMarker).GetField("Shape", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!;
                // Each Shape cell scales with the frame's height: one pixel per cell at 1440 rows,
                // and 0.8 at 1152.
                var scale = size.Height / 1440f;
                for (var y = 0; y < shape.Length; y++)
                    for (var x = 0; x < shape[y].Length; x++)
                        if (shape[y][x] == '#') graphics.FillRectangle(ink, corner.X + x * scale, corner.Y + y * scale, scale, scale);
            }
            graphics.DrawString(number, font, ink, at);
            return frame;
        }

        /// <summary>Runs the program's Main with these arguments and gives its exit code.</summary>
        internal static int Run(params string[] arguments)
        {
            var code = 0;
            // ExitCode is read and then reset to 0, so one run's code does not carry into the
            // next.
            var thread = new Thread(() => { typeof(Program).Assembly.EntryPoint!.Invoke(null, [arguments]); code = Environment.ExitCode; Environment.ExitCode = 0; });
            thread.Start(); thread.Join();
            return code;
        }
    }
}
