/*
 * Holds the app's settings with defaults, writes them back as indented snake_case JSON, and
 * answers printer lookups from the two printer dictionaries. Program reads the file with the same
 * naming policy, so a property like BaseUrl is stored as base_url.
 */
using System.Text.Json;

namespace Velnevo.Windows
{
    public class AppConfig
    {
        public string BaseUrl { get; set; } = "https://pos.example";
        public string StartUrl { get; set; } = "https://pos.example";
        public string Title { get; set; } = "Velnevo Restaurant Management System";
        public int WindowWidth { get; set; } = 1400;
        public int WindowHeight { get; set; } = 900;
        public string WindowState { get; set; } = "Maximized";
        public string UserDataFolder { get; set; } = "SolsaVik";
        public Dictionary<string, string> PrinterMapping { get; set; } = new();
        
        // Per-printer paper sizes
        public Dictionary<string, string> PrinterPaperSizes { get; set; } = new();
        
        // Agent settings
        public string? AgentToken { get; set; }

        // Render path for printing: "gdi" or "html".
        public string RenderMode { get; set; } = "gdi";
        /// <summary>
        /// The comparison ignores case, so "HTML" also selects the HTML path; any other value,
        /// including a typo, means GDI.
        /// </summary>
        public bool UseHtmlRenderer => string.Equals(RenderMode, "html", StringComparison.OrdinalIgnoreCase);

        public const string DefaultBaseUrl = "https://pos.example";

        public static bool IsLocalDevUrl(string? url)
        {
            if (string.IsNullOrWhiteSpace(url)) return false;
            return Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.IsLoopback;
        }

        public void Save(string configPath)
        {
            var options = new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
            };

            var dirName = Path.GetDirectoryName(configPath);
            if (!string.IsNullOrEmpty(dirName))
            {
                Directory.CreateDirectory(dirName);
            }

            File.WriteAllText(configPath, JsonSerializer.Serialize(this, options));
        }

        /// <summary>
        /// The id is tried before the name, and a stored size counts only if it is exactly "58mm"
        /// or "80mm". For example, an id mapped to "72mm" is skipped, the name is tried next, and
        /// then fallback is returned.
        /// </summary>
        public string GetPaperSizeForJob(string? printerId, string? printerName, string fallback)
        {
            foreach (var key in new[] { printerId, printerName })
            {
                if (string.IsNullOrWhiteSpace(key)) continue;
                if (PrinterPaperSizes.TryGetValue(key, out var size) && (size == "58mm" || size == "80mm"))
                {
                    return size;
                }
            }
            return fallback;
        }

        public void SetCloudPrinterMapping(string cloudPrinterName, string? windowsPrinterName)
        {
            // A blank Windows printer name removes the mapping instead of storing it; removing a
            // key that is not there does nothing.
            if (string.IsNullOrWhiteSpace(windowsPrinterName))
            {
                PrinterMapping.Remove(cloudPrinterName);
                return;
            }

            PrinterMapping[cloudPrinterName] = windowsPrinterName;
        }
    }
}
