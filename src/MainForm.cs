/*
 * Hosts the web POS in one WebView2 and answers the JSON messages the page posts: print jobs, the
 * printer list and cloud-to-Windows printer mappings. When the form is first shown, it makes sure
 * the device is activated, refreshes its URLs from the server, navigates, and then starts a
 * one-minute heartbeat that can send the user back to activation. A print job is either drawn into
 * a PrintDocument and followed in the spooler by a unique document name, or, in HTML mode, loaded
 * into a second, hidden WebView2 and printed from there. Both views share one cached browser
 * environment, and config changes are written to ConfigPath straight away.
 */
using System.Drawing.Printing;
using System.Text.Json;

namespace Velnevo.Windows
{
    /// <summary>
    /// Main window: shows the web POS in WebView2, prints what the page asks for and keeps the
    /// device activated against the server.
    /// </summary>
    public class MainForm : Form
    {
        private static readonly string ConfigPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SolsaVik", "config.json");

        /// <summary>
        /// Binds snake_case keys from the page, so printer_name fills PrinterName and cloud_printer
        /// fills CloudPrinter. Matching is case-sensitive, so camelCase keys such as printerName
        /// would be left null.
        /// </summary>
        private static readonly JsonSerializerOptions MessageOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
        };

        private readonly AppConfig _config;
        private readonly DeviceConfig _deviceConfig;
        private readonly WebView2 _webView;
        // Hidden browser that loads a print_url for the html render path.
        private readonly WebView2 _printView;
        private readonly System.Windows.Forms.Timer _heartbeatTimer;
        private CoreWebView2Environment? _environment;

        public MainForm(AppConfig config, DeviceConfig? deviceConfig)
        {
            _config = config;
            // When no device config is passed in, it is read from disk.
            _deviceConfig = deviceConfig ?? DeviceConfig.Load();

            Text = config.Title;
            Size = new Size(config.WindowWidth, config.WindowHeight);
            // The parse ignores case, so "maximized" works; an unknown name keeps the form's
            // default state.
            if (Enum.TryParse<FormWindowState>(config.WindowState, true, out var windowState))
            {
                WindowState = windowState;
            }

            _webView = new WebView2 { Dock = DockStyle.Fill };
            _printView = new WebView2 { Visible = false };
            Controls.Add(_webView);
            Controls.Add(_printView);

            // Ticks on the UI thread once a minute. It is started only after MainForm_Shown has
            // navigated.
            _heartbeatTimer = new System.Windows.Forms.Timer { Interval = 60_000 };
            _heartbeatTimer.Tick += HeartbeatTimer_Tick;
            Shown += MainForm_Shown;
        }

        private async void MainForm_Shown(object? sender, EventArgs e)
        {
            // The dialog is skipped only when the device has both an activation record and a
            // stored credential. A declined dialog has already closed the form, so nothing below
            // runs.
            if (!(_deviceConfig.IsActivated && DeviceConfig.HasCredential()) && !ShowActivationForm())
            {
                return;
            }

            // Runs before the browser is created, so the navigation below uses a start URL the
            // server may have just changed.
            await RefreshConfigAsync();

            await _webView.EnsureCoreWebView2Async(await GetEnvironmentAsync());
            // Subscribed before Navigate so that messages the page sends while loading are not
            // lost.
            _webView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;
            _webView.CoreWebView2.Navigate(_config.StartUrl);

            _heartbeatTimer.Start();
            // Runs on the thread pool and is not awaited, so its result and any error are dropped.
            _ = Task.Run(PrintJobMonitor.CleanupStaleJobs);
        }

        /// <summary>
        /// Shows the activation form; anything but OK closes the program.
        /// </summary>
        private bool ShowActivationForm()
        {
            using var form = new ActivationForm(_deviceConfig, _config.BaseUrl);
            if (form.ShowDialog(this) == DialogResult.OK)
            {
                return true;
            }
            Close();
            return false;
        }

        /// <summary>
        /// Takes the start URL, base URL and restaurant slug from the server; a failure keeps the
        /// saved ones.
        /// </summary>
        private async Task RefreshConfigAsync()
        {
            try
            {
                var client = new DeviceApiClient(_config.BaseUrl);
                // A missing device id is sent as 0 and a missing credential as an empty string;
                // any failure lands in the catch below.
                var response = await client.GetConfigAsync(_deviceConfig.DeviceId ?? 0, DeviceConfig.GetCredential() ?? "");
                var server = response.config;
                if (server == null) return;

                // Empty or missing server fields keep the local value, so a reply with base_url ""
                // leaves BaseUrl unchanged.
                if (!string.IsNullOrEmpty(server.start_url)) _config.StartUrl = server.start_url;
                if (!string.IsNullOrEmpty(server.base_url)) _config.BaseUrl = server.base_url;
                if (!string.IsNullOrEmpty(server.restaurant_slug)) _deviceConfig.RestaurantSlug = server.restaurant_slug;
                // Both files are rewritten whenever the server sent a config block, even if no
                // field changed; errors while saving are swallowed too.
                _config.Save(ConfigPath);
                _deviceConfig.Save();
            }
            catch (Exception)
            {
                // Offline or refused: the saved URLs stay in use.
            }
        }

        private async void HeartbeatTimer_Tick(object? sender, EventArgs e)
        {
            // Stopped while a beat is out, so a slow server or the activation form never stacks
            // up beats.
            _heartbeatTimer.Stop();
            try
            {
                var client = new DeviceApiClient(_config.BaseUrl);
                var response = await client.SendHeartbeatAsync(_deviceConfig.DeviceId ?? 0, DeviceConfig.GetCredential() ?? "");
                // An inactive reply (DeviceApiClient turns an HTTP 401 into one) shows the
                // server's message and reopens activation. Declining returns before the restart
                // below, which leaves the form closed and the timer stopped.
                if (!response.is_active)
                {
                    MessageBox.Show(response.message ?? "", "Velnevo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    if (!ShowActivationForm()) return;
                }
            }
            catch (Exception)
            {
                // Network errors wait for the next beat.
            }
            // Restarted only once the beat has finished, so each beat comes 60 s after the
            // previous one ended rather than on a fixed clock.
            _heartbeatTimer.Start();
        }

        private async Task<CoreWebView2Environment> GetEnvironmentAsync()
        {
            // Created once and shared by the page view and the print view, with user data under
            // LocalApplicationData plus UserDataFolder.
            return _environment ??= await CoreWebView2Environment.CreateAsync(null, Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), _config.UserDataFolder));
        }

        private async void CoreWebView2_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // The reply always goes to the main view, even when the message printed through the
            // hidden one.
            var reply = await HandleWebMessageAsync(e.WebMessageAsJson);
            if (reply != null)
            {
                _webView.CoreWebView2.PostWebMessageAsJson(reply);
            }
        }

        /// <summary>
        /// Answers one message from the page, or returns null for anything that is not a known
        /// action.
        /// </summary>
        internal async Task<string?> HandleWebMessageAsync(string json)
        {
            WebMessage? message;
            try
            {
                // Invalid JSON returns null here; the JSON literal null yields a null message,
                // which falls to the default case below.
                message = JsonSerializer.Deserialize<WebMessage>(json, MessageOptions);
            }
            catch (JsonException)
            {
                return null;
            }

            switch (message?.Action)
            {
                case "print_ticket":
                case "print_receipt":
                    // Both print actions share PrintAsync, which tells them apart by Action again.
                    var (success, warning) = await PrintAsync(message);
                    // Serialized with default options, so keys stay as written, e.g.
                    // {"action":"print_result","success":false,"warning":"..."}.
                    return JsonSerializer.Serialize(new { action = "print_result", success, warning });
                case "get_printers":
                    return PrintersReply();
                // Requires cloud_printer. A blank windows_printer makes AppConfig remove the
                // mapping instead of setting it.
                case "set_printer_mapping" when message.CloudPrinter != null:
                    _config.SetCloudPrinterMapping(message.CloudPrinter, message.WindowsPrinter);
                    _config.Save(ConfigPath);
                    // Replies with the refreshed list so the page sees the new mapping at once.
                    return PrintersReply();
                default:
                    return null;
            }
        }

        private string PrintersReply() => JsonSerializer.Serialize(new
        {
            action = "printers",
            printers = PrinterSettings.InstalledPrinters.Cast<string>()
                .Select(name => new { name, status = PrintJobMonitor.GetStatusLabel(name) }),
            mapping = _config.PrinterMapping
        });

        private async Task<(bool Success, string? Warning)> PrintAsync(WebMessage message)
        {
            try
            {
                // printer_name is a cloud name looked up in PrinterMapping. When it is missing or
                // unmapped, the job goes to the Windows default printer, not to a printer with
                // that name.
                var printer = message.PrinterName != null && _config.PrinterMapping.TryGetValue(message.PrinterName, out var mapped)
                    ? mapped
                    : new PrinterSettings().PrinterName;

                string paperSize;
                string? printUrl;
                int copies;
                Func<string, PrintDocument> createDocument;
                if (message.Action == "print_ticket")
                {
                    // JSON null data gives null here and the next line throws; the catch turns
                    // that into a failed result.
                    var ticket = message.Data.Deserialize<TicketData>()!;
                    // The size is looked up by printer id, then by name, then falls back to the
                    // job's own size or 80mm. It is written back into the ticket so the renderer
                    // draws for the same width.
                    paperSize = ticket.PaperSize = _config.GetPaperSizeForJob(message.PrinterId, message.PrinterName, ticket.PaperSize ?? "80mm");
                    (printUrl, copies) = (ticket.PrintUrl, ticket.Copies);
                    createDocument = new TicketRenderer(ticket).CreatePrintDocument;
                }
                else
                {
                    var receipt = message.Data.Deserialize<ReceiptData>()!;
                    paperSize = receipt.PaperSize = _config.GetPaperSizeForJob(message.PrinterId, message.PrinterName, receipt.PaperSize ?? "80mm");
                    (printUrl, copies) = (receipt.PrintUrl, receipt.Copies);
                    createDocument = new ReceiptRenderer(receipt).CreatePrintDocument;
                }
                // Zero or negative copies print once.
                copies = Math.Max(1, copies);

                PrintJobMonitor.ClearWorkOffline(printer);

                // HTML mode needs a print_url; a job without one uses the PrintDocument renderer
                // even when HTML mode is on.
                if (_config.UseHtmlRenderer && !string.IsNullOrEmpty(printUrl))
                {
                    // Widths are in inches, WebView2's unit for PageWidth: 2.30 in is about 58 mm,
                    // and 3.20 in, about 81 mm, serves 80mm and any other size.
                    var pageWidth = string.Equals(paperSize, "58mm", StringComparison.OrdinalIgnoreCase) ? 2.30 : 3.20;
                    return await PrintHtmlAsync(printUrl!, printer, pageWidth, copies);
                }

                // A new Guid per job keeps the name distinct, e.g. ZFR- followed by 32 hex digits.
                // The same name is handed to the monitor below together with the printer.
                var documentName = "ZFR-" + Guid.NewGuid().ToString("N");
                using var document = createDocument(printer);
                document.DocumentName = documentName;
                document.PrinterSettings.Copies = (short)copies;
                document.Print();
                // Waits with spans of 2 s and 30 s and returns the monitor's result unchanged as
                // the reply.
                return await PrintJobMonitor.WaitForPrintCompletionAsync(
                    printer, documentName, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(30));
            }
            catch (Exception ex)
            {
                // Any failure, from bad job data to the spooler, becomes success false with the
                // exception's message as the warning.
                return (false, ex.Message);
            }
        }

        private async Task<(bool Success, string? Warning)> PrintHtmlAsync(string url, string printer, double pageWidth, int copies)
        {
            await _printView.EnsureCoreWebView2Async(await GetEnvironmentAsync());
            var browser = _printView.CoreWebView2;

            // Completes with the navigation's success flag, so a failed load is reported rather
            // than printed.
            var loaded = new TaskCompletionSource<bool>();
            void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e) => loaded.TrySetResult(e.IsSuccess);
            // Subscribed before Navigate because completion may be raised while Navigate is still
            // running.
            browser.NavigationCompleted += OnNavigationCompleted;
            browser.Navigate(url);
            var isLoaded = await loaded.Task;
            // Removed so that repeated prints do not pile up handlers on the shared print view.
            browser.NavigationCompleted -= OnNavigationCompleted;
            if (!isLoaded)
            {
                return (false, "The print page could not be loaded");
            }

            var settings = browser.Environment.CreatePrintSettings();
            settings.PrinterName = printer;
            settings.PageWidth = pageWidth;
            settings.Copies = copies;
            // Turns off the browser's header and footer so only the page content prints.
            settings.ShouldPrintHeaderAndFooter = false;
            var status = await browser.PrintAsync(settings);
            // Any other status is reported by name, e.g. "Print failed: PrinterUnavailable".
            return status == CoreWebView2PrintStatus.Succeeded ? (true, null) : (false, $"Print failed: {status}");
        }

        /// <summary>A message from the page; which fields are set depends on the action.</summary>
        private class WebMessage
        {
            public string? Action { get; set; }
            public string? PrinterId { get; set; }
            public string? PrinterName { get; set; }
            public JsonElement Data { get; set; }
            public string? CloudPrinter { get; set; }
            public string? WindowsPrinter { get; set; }
        }
    }
}
