// Stand-in: the .NET 8 members that the program calls and that net48 under Mono lacks, as C# 14
// extension members. They do the real thing where Mono can (the running program's path, a move that
// replaces the old file, clamping) and nothing where Mono has no such feature (high-DPI mode,
// placeholder text).
using System.Reflection;

namespace System.Windows.Forms
{
    public enum HighDpiMode { PerMonitorV2 = 3 }
}

namespace MiningOverlay
{
    internal static class Net8Members
    {
        extension(Application)
        {
            public static bool SetHighDpiMode(HighDpiMode mode) => false;
        }

        extension(TextBox box)
        {
            public string PlaceholderText { get => ""; set { } }
        }

        extension(Environment)
        {
            public static string? ProcessPath => (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location;
        }

        extension(File)
        {
            // rename() replaces the old file in one step, so it stays until the new one is in place.
            public static void Move(string source, string destination, bool overwrite)
            {
                if (overwrite && File.Exists(destination)) File.Replace(source, destination, null);
                else File.Move(source, destination);
            }
        }

        extension(Math)
        {
            public static int Clamp(int value, int min, int max) => Math.Max(min, Math.Min(max, value));
            public static double Clamp(double value, double min, double max) => Math.Max(min, Math.Min(max, value));
        }
    }
}
