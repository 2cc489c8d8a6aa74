/*
 * Checks AppConfig's paper-size lookup, its printer mapping, its loopback URL test and its JSON
 * round trip under the options Program.Main uses. The last test starts the built program under
 * mono with a broken config file and checks that the broken text is kept as a backup.
 */
using System.Diagnostics;
using System.Text.Json;
using Velnevo.Windows;
using Xunit;

namespace Velnevo.Tests;

public class AppConfigTests
{
    [Fact]
    public void PaperSizeIsTakenByIdBeforeNameAndUnknownSizesAreSkipped()
    {
        var config = new AppConfig
        {
            PrinterPaperSizes = { ["p1"] = "58mm", ["p2"] = "A4", ["Kitchen"] = "80mm" }
        };

        // p1 maps to 58mm, so the id wins over Kitchen's 80mm. p2 maps to A4, which the lookup
        // skips, so it falls back to the name Kitchen and gives 80mm. With no id and the unknown
        // name Bar, the fallback 58mm comes back.
        Assert.Equal("58mm", config.GetPaperSizeForJob("p1", "Kitchen", "80mm"));
        Assert.Equal("80mm", config.GetPaperSizeForJob("p2", "Kitchen", "58mm"));
        Assert.Equal("58mm", config.GetPaperSizeForJob(null, "Bar", "58mm"));
    }

    [Fact]
    public void BlankWindowsPrinterRemovesTheMapping()
    {
        var config = new AppConfig();
        config.SetCloudPrinterMapping("Kitchen", "Receipt");
        Assert.Equal("Receipt", config.PrinterMapping["Kitchen"]);

        // A Windows printer name made only of whitespace counts as blank.
        config.SetCloudPrinterMapping("Kitchen", " ");
        Assert.False(config.PrinterMapping.ContainsKey("Kitchen"));
    }

    [Theory]
    [InlineData("http://127.0.0.1:5080", true)]
    [InlineData("https://pos.example", false)]
    [InlineData("pos.example/login", false)]
    [InlineData(" ", false)]
    public void OnlyAbsoluteLoopbackUrlsAreLocal(string url, bool local)
    {
        Assert.Equal(local, AppConfig.IsLocalDevUrl(url));
    }

    [Fact]
    public void SavedConfigReadsBackWithTheProgramsOptions()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "config.json");
        var saved = new AppConfig { BaseUrl = "http://127.0.0.1:5080", RenderMode = "html", WindowState = "Normal" };
        saved.SetCloudPrinterMapping("Kitchen", "Receipt");
        saved.PrinterPaperSizes["Kitchen"] = "58mm";
        saved.Save(path);

        // As Program.Main reads config.json.
        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
        };
        var read = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(path), options)!;

        Assert.Contains("\"printer_paper_sizes\"", File.ReadAllText(path));
        Assert.Equal("http://127.0.0.1:5080", read.BaseUrl);
        // RenderMode "html" read back turns UseHtmlRenderer on.
        Assert.True(read.UseHtmlRenderer);
        Assert.Equal("Normal", read.WindowState);
        Assert.Equal("Receipt", read.PrinterMapping["Kitchen"]);
        Assert.Equal("58mm", read.PrinterPaperSizes["Kitchen"]);
    }

    [Fact]
    public async Task UnreadableConfigIsKeptWhenTheProgramStartsOnDefaults()
    {
        var home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var path = Path.Combine(home, "SolsaVik", "config.json");
        const string broken = """{"printer_mapping": {"Kitchen": "Receipt"}""";
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, broken);

        var start = new ProcessStartInfo("mono", Path.Combine(AppContext.BaseDirectory, "Velnevo.exe")) { UseShellExecute = false };
        // Mono resolves ApplicationData from XDG_CONFIG_HOME, so the program's config path becomes
        // home/SolsaVik/config.json, the file written above.
        start.EnvironmentVariables["XDG_CONFIG_HOME"] = home;
        start.EnvironmentVariables["VELNEVO_BASE_URL"] = "http://127.0.0.1:1";
        using var program = Process.Start(start)!;
        // Polls up to 300 × 100 ms, i.e. 30 s, for the file to change, and kills the program
        // either way.
        try
        {
            // The program saves its settings before the window opens.
            for (var i = 0; i < 300 && File.ReadAllText(path) == broken; i++) await Task.Delay(100);
        }
        finally
        {
            program.Kill();
        }

        // The unreadable text must survive unchanged in config.json.bak.
        Assert.Equal(broken, File.ReadAllText(path + ".bak"));
    }
}
