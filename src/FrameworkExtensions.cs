using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace System.Windows.Forms
{
    /// <summary>The DPI modes of newer Windows Forms, which net48 does not have.</summary>
    public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }
}

namespace Velnevo.Windows
{
    /// <summary>
    /// Members of newer .NET that net48 lacks and no package supplies, so the callers can stay as
    /// they are written.
    /// </summary>
    static class FrameworkExtensions
    {
        private static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();

        extension(Environment)
        {
            /// <summary>Milliseconds since the system started, without TickCount's 25-day wrap.</summary>
            public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
        }

        extension(Application)
        {
            /// <summary>net48 takes its DPI awareness from the manifest, so the mode is never set here.</summary>
            public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
        }

        extension(TextBox textBox)
        {
            /// <summary>Kept with the box; net48's TextBox has no cue banner to show it in.</summary>
            public string PlaceholderText
            {
                get => Placeholders.TryGetValue(textBox, out var text) ? text : "";
                set
                {
                    Placeholders.Remove(textBox);
                    Placeholders.Add(textBox, value);
                }
            }
        }
    }
}
