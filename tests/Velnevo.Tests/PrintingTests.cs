/*
 * Drives MainForm's web-message handler with JSON shaped like the page's and checks both the reply
 * and what comes out of the cups-pdf queue "Receipt". Mapped ties cloud printer Kitchen to a
 * system printer, and Message wraps a payload addressed to Kitchen. PrintToPdf disables Receipt
 * first, then waits for a new finished PDF and reads its page size. The remaining tests check html
 * mode through console output, failure on a missing printer, ignored text, and saving a mapping to
 * config.json.
 */
using System.Text.RegularExpressions;
using Velnevo.Windows;
using Xunit;
using static Velnevo.Tests.TestSupport;

namespace Velnevo.Tests;

/// <summary>
/// The page's messages through MainForm, printed onto the cups-pdf queue "Receipt".
/// </summary>
public class PrintingTests
{
    /// <summary>
    /// cups-pdf writes into this folder; PrintToPdf watches it for new files.
    /// </summary>
    private static readonly string PdfFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");

    private const string Ticket = """
        {"type":"order","station_name":"Grill","order_number":"#1042","table":"T4","source":"pos",
         "items":[{"qty":2,"name":"Nasi Lemak","modifiers":["Extra sambal (+RM1.00)"],"notes":"no peanuts"}]}
        """;

    private const string Cancellation = """
        {"type":"cancellation","station_name":"Grill","order_number":"#1042",
         "items":[{"qty":1,"name":"Nasi Lemak","reason":"Customer left"}]}
        """;

    private const string Receipt = """
        {"restaurant_name":"Demo Diner","order_number":"#1042","subtotal":"12.00","total":"12.60",
         "taxes":[{"label":"SST 5%","amount":"0.60"}],"payment_method":"cash","amount_paid":"20.00","change":"7.40",
         "items":[{"qty":2,"name":"Nasi Lemak","unit_price":"6.00","total_price":"12.00"}],"review_url":"http://127.0.0.1/review"}
        """;

    /// <summary>
    /// A passed config keeps its other settings; Kitchen is the printer_name every Message carries.
    /// </summary>
    private static AppConfig Mapped(string windowsPrinter = "Receipt", AppConfig? config = null)
    {
        config ??= new AppConfig();
        config.SetCloudPrinterMapping("Kitchen", windowsPrinter);
        return config;
    }

    /// <summary>
    /// With $$ only {{ }} interpolates, so data goes in as raw JSON: Message("print_ticket", "{}")
    /// gives {"action":"print_ticket","printer_id":"p1","printer_name":"Kitchen","data":{}}.
    /// </summary>
    private static string Message(string action, string data) =>
        $$"""{"action":"{{action}}","printer_id":"p1","printer_name":"Kitchen","data":{{data}}}""";

    /// <summary>
    /// Prints through the window onto the queue, taken offline first, and returns the page size
    /// of the PDF that comes out.
    /// </summary>
    private static async Task<(double Width, double Height)> PrintToPdf(string action, string data)
    {
        Run("cupsdisable", "Receipt");
        Directory.CreateDirectory(PdfFolder);
        // Snapshot of existing files, so only a PDF made by this call is read.
        var before = Directory.GetFiles(PdfFolder);
        var reply = (await SendToWindow(Mapped(), Message(action, data)))[0];

        // The reply arrives before the PDF exists; the loop below waits for the file.
        Assert.Equal("""{"action":"print_result","success":true,"warning":null}""", reply);
        // Up to 300 tries 100 ms apart, about 30 seconds in all.
        for (var i = 0; i < 300; i++)
        {
            var pdf = Directory.GetFiles(PdfFolder).Except(before).FirstOrDefault();
            // ISO-8859-1 maps each byte to one char, so binary streams read without errors and the
            // ASCII keywords stay matchable.
            var text = pdf == null ? "" : File.ReadAllText(pdf, System.Text.Encoding.GetEncoding("ISO-8859-1"));
            // Width and height come from a MediaBox starting at 0 0, in PDF points.
            var box = Regex.Match(text, @"/MediaBox\s*\[\s*0 0 ([\d.]+) ([\d.]+)\s*\]");
            // A file without a trailing %%EOF is still being written and is read again next round.
            if (text.TrimEnd().EndsWith("%%EOF") && box.Success)
                return (double.Parse(box.Groups[1].Value), double.Parse(box.Groups[2].Value));
            await Task.Delay(100);
        }
        throw new TimeoutException("no PDF came out of the Receipt queue");
    }

    [Theory]
    [InlineData("print_ticket", Ticket)]
    [InlineData("print_ticket", Cancellation)]
    [InlineData("print_receipt", Receipt)]
    public async Task PrintRequestComesOutOnTheMappedPrinter(string action, string data)
    {
        var (width, _) = await PrintToPdf(action, data);

        // Only width is checked because height depends on the items; precision 0 compares after
        // rounding.
        Assert.Equal(230, width, 0);
    }

    [Fact]
    public async Task MoreItemsGiveATallerPageAnd58mmTheNarrowOne()
    {
        // Each call disables Receipt again and takes only its own new PDF, so the three pages
        // don't mix.
        var two = await PrintToPdf("print_ticket", """{"items":[{"qty":1,"name":"Tea"},{"qty":1,"name":"Coffee"}]}""");
        var one = await PrintToPdf("print_ticket", """{"items":[{"qty":1,"name":"Tea"}]}""");
        var narrow = await PrintToPdf("print_ticket", """{"paper_size":"58mm","items":[{"qty":1,"name":"Tea"}]}""");

        Assert.True(two.Height > one.Height);
        Assert.True(narrow.Width < one.Width);
    }

    [Fact]
    public async Task HtmlModeSendsThePrintUrlToThePrinter()
    {
        // Here the paper size comes from config keyed by printer_id p1, not from the data.
        var config = Mapped(config: new AppConfig { RenderMode = "html", PrinterPaperSizes = { ["p1"] = "58mm" } });
        var output = new StringWriter();
        var console = Console.Out;
        // In html mode the expected print line shows up on the console; finally restores it even
        // if sending throws.
        Console.SetOut(output);
        string? reply;
        try
        {
            reply = (await SendToWindow(config, Message("print_ticket", """{"print_url":"http://127.0.0.1/t/1","copies":2}""")))[0];
        }
        finally
        {
            Console.SetOut(console);
        }

        Assert.Equal("""{"action":"print_result","success":true,"warning":null}""", reply);
        // Shows the URL, mapped printer, 58mm as width=2.3 and copies from the data all reached
        // the print line.
        Assert.Contains("print http://127.0.0.1/t/1 printer=Receipt width=2.3 copies=2", output.ToString());
    }

    [Fact]
    public async Task PrinterThatIsNotInstalledGivesAFailedResult()
    {
        // Only the start is checked, so any warning text passes.
        var reply = (await SendToWindow(Mapped("NoSuchPrinter"), Message("print_ticket", Ticket)))[0];

        Assert.StartsWith("""{"action":"print_result","success":false,"warning":""", reply);
    }

    [Fact]
    public async Task TextThatIsNotARequestIsIgnored()
    {
        // Neither plain text nor the reload action gets a reply; each yields null.
        var replies = await SendToWindow(Mapped(), "hello", """{"action":"reload"}""");

        Assert.Equal(new string?[] { null, null }, replies);
    }

    [Fact]
    public async Task PrinterMappingIsSavedThenRemovedByABlankPrinter()
    {
        var config = Mapped();

        // The reply lists printers with status, and config.json under the isolated app data folder
        // gains the mapping.
        var replies = await SendToWindow(config, """{"action":"set_printer_mapping","cloud_printer":"Bar","windows_printer":"Receipt"}""");
        Assert.Contains("""{"name":"Receipt","status":"Available"}""", replies[0]);
        Assert.Contains("\"Bar\": \"Receipt\"", File.ReadAllText(AppDataFile("config.json")));

        // An empty windows_printer removes Bar from both the reply and the saved file.
        replies = await SendToWindow(config, """{"action":"set_printer_mapping","cloud_printer":"Bar","windows_printer":""}""");
        Assert.DoesNotContain("\"Bar\"", replies[0]);
        Assert.DoesNotContain("\"Bar\"", File.ReadAllText(AppDataFile("config.json")));
    }
}
