/*
 * Starts the app: installs crash handlers that log to errors.log under AppData, stops if another
 * instance holds the named mutex, then resolves config.json and opens MainForm. On first run the
 * config is seeded from the copy beside the executable. It is then loaded with snake_case names,
 * reset to defaults if unreadable, given a resolved base URL and login start URL, and saved back
 * before the message loop starts.
 */
using System.Text.Json;

namespace Velnevo.Windows;

static class Program
{
    [STAThread]
    static void Main()
    {
        Application.ThreadException += Application_ThreadException;
        AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

        ApplicationConfiguration.Initialize();

        // Single instance check
        bool createdNew;
        // The using declaration keeps the mutex owned until Main returns after Application.Run, so
        // a second launch during that time sees createdNew false and exits.
        using var mutex = new Mutex(true, "Velnevo_SingleInstance", out createdNew);
        if (!createdNew)
        {
            MessageBox.Show("Velnevo is already running.", "Velnevo", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Allow environment variable override (useful during development)
        var envBaseUrl = Environment.GetEnvironmentVariable("VELNEVO_BASE_URL");

        var appDataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SolsaVik");
        var configPath = Path.Combine(appDataDir, "config.json");

        // config.json sits next to the exe.
        // Copy it to AppData on first run so the user can edit it freely.
        var exeConfigPath = Path.Combine(AppContext.BaseDirectory, "config.json");
        // Copies only when the AppData file is absent, so later edits there are never overwritten.
        // Copy failures are ignored and the defaults below apply.
        if (!File.Exists(configPath) && File.Exists(exeConfigPath))
        {
            try
            {
                Directory.CreateDirectory(appDataDir);
                File.Copy(exeConfigPath, configPath);
            }
            catch { }
        }

        // Load config
        AppConfig config;
        try
        {
            if (File.Exists(configPath))
            {
                var json = File.ReadAllText(configPath);
                // These match the options AppConfig.Save writes with, and ignoring case also
                // accepts keys like BASE_URL.
                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
                };
                config = JsonSerializer.Deserialize<AppConfig>(json, options) ?? new AppConfig();
            }
            else
            {
                config = new AppConfig();
            }
        }
        catch (Exception ex)
        {
            LogException("Config Load Error", ex);
            // The unreadable file is kept as config.json.bak, since the defaults are saved over it.
            try { File.Copy(configPath, configPath + ".bak", true); } catch { }
            config = new AppConfig();
        }

        // An explicit env var always wins; a saved non-local URL (a manual
        // override or a previous login) is kept; anything else falls back to production.
        if (!string.IsNullOrWhiteSpace(envBaseUrl))
            config.BaseUrl = envBaseUrl;
        else if (string.IsNullOrWhiteSpace(config.BaseUrl) || AppConfig.IsLocalDevUrl(config.BaseUrl))
            config.BaseUrl = AppConfig.DefaultBaseUrl;

        config.StartUrl = config.BaseUrl.TrimEnd('/') + "/login";

        // Persist the resolved config even if the URL came from an env var
        config.Save(configPath);

        Application.Run(new MainForm(config, null));
    }

    private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
    {
        // UI-thread exceptions are logged and shown, then the message loop keeps running.
        LogException("UI Thread Exception", e.Exception);
        MessageBox.Show(
            $"An unexpected error occurred:\n\n{e.Exception.Message}\n\nThe application will attempt to continue. If problems persist, please restart Velnevo.",
            "Velnevo - Error",
            MessageBoxButtons.OK,
            MessageBoxIcon.Error);
    }

    private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // Non-Exception throw objects are ignored, and the dialog appears only when the runtime is
        // about to terminate.
        if (e.ExceptionObject is Exception ex)
        {
            LogException("Unhandled Exception", ex);
            if (e.IsTerminating)
            {
                MessageBox.Show(
                    $"A fatal error occurred:\n\n{ex.Message}\n\nVelnevo must close.",
                    "Velnevo - Fatal Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }
    }

    /// <summary>
    /// All failures are swallowed so a logging problem cannot raise a new exception inside the
    /// handlers above. Each entry is timestamped, tagged with its context and ends with a ---
    /// separator.
    /// </summary>
    private static void LogException(string context, Exception ex)
    {
        try
        {
            var logDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SolsaVik", "logs");
            Directory.CreateDirectory(logDir);
            var logFile = Path.Combine(logDir, "errors.log");
            var entry = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{context}] {ex.GetType().Name}: {ex.Message}{Environment.NewLine}Stack: {ex.StackTrace}{Environment.NewLine}---{Environment.NewLine}";
            File.AppendAllText(logFile, entry);
        }
        catch { }
    }
}
