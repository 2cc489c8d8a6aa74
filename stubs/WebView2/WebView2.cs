// Stand-in for the WebView2 browser (Microsoft.Web.WebView2), which does not run on this machine.
// Only the members MainForm calls, under the real API's names. It paints the URL it was sent to;
// each line of standard input is delivered as a web message from the page; each message the
// program posts is written to standard output as one line; navigation completes at once; and
// PrintAsync writes what it would print instead of printing it.
using System.Drawing.Printing;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            CoreWebView2 ??= new CoreWebView2(this, environment ?? new CoreWebView2Environment());
            return Task.CompletedTask;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.DrawString(CoreWebView2?.Source ?? "", Font, Brushes.Black, 10, 10);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        internal CoreWebView2Environment() { }

        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
        {
            if (!string.IsNullOrEmpty(userDataFolder)) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }

        public CoreWebView2PrintSettings CreatePrintSettings() => new();
    }

    public class CoreWebView2
    {
        // Standard input is one stream, so only the first browser made reads it.
        private static int _inputTaken;
        private readonly Control _owner;

        internal CoreWebView2(Control owner, CoreWebView2Environment environment)
        {
            _owner = owner;
            Environment = environment;
            if (Interlocked.Exchange(ref _inputTaken, 1) == 0)
                new Thread(ReadInput) { IsBackground = true }.Start();
        }

        public CoreWebView2Environment Environment { get; }
        public string Source { get; private set; } = "about:blank";
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

        public void Navigate(string uri)
        {
            Source = uri;
            _owner.Invalidate();
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs());
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Console.Out.WriteLine(webMessageAsJson);
            Console.Out.Flush();
        }

        public Task<CoreWebView2PrintStatus> PrintAsync(CoreWebView2PrintSettings printSettings)
        {
            if (!PrinterSettings.InstalledPrinters.Cast<string>().Contains(printSettings.PrinterName))
                return Task.FromResult(CoreWebView2PrintStatus.PrinterUnavailable);
            Console.Out.WriteLine($"print {Source} printer={printSettings.PrinterName} width={printSettings.PageWidth} copies={printSettings.Copies}");
            Console.Out.Flush();
            return Task.FromResult(CoreWebView2PrintStatus.Succeeded);
        }

        private void ReadInput()
        {
            string? line;
            while ((line = Console.In.ReadLine()) != null)
            {
                var message = line;
                _owner.BeginInvoke(new Action(() =>
                    WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(message))));
            }
        }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json) => WebMessageAsJson = json;
        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess => true;
    }

    public class CoreWebView2PrintSettings
    {
        public string PrinterName { get; set; } = "";
        public double PageWidth { get; set; } = 8.5;
        public int Copies { get; set; } = 1;
        public bool ShouldPrintHeaderAndFooter { get; set; } = true;
    }

    public enum CoreWebView2PrintStatus { Succeeded, PrinterUnavailable, OtherError }
}
