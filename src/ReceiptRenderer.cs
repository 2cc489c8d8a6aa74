/*
 * Lays out and prints one receipt on narrow (58 mm) or wide roll paper through System.Drawing
 * printing. CreatePrintDocument must run first: it takes the content offset and width from the
 * printer's printable area, then runs the whole layout once on a scratch bitmap to measure its
 * height and sizes the page to match. When the page prints, OnPrintPage runs the same
 * RenderReceipt pass for real, so both passes must advance y the same way. Every Draw helper takes
 * the current y in inches and returns the y below what it drew or would draw, and skips drawing
 * when measureOnly is set.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.Drawing.Text;
using System.Security.Cryptography;
using System.Text;
using QRCoder;

namespace Velnevo.Windows
{
    public class ReceiptRenderer
    {
        // Margins kept clear inside the printable area on the left, right and bottom.
        private const float LeftMarginInches = 0.08f;
        private const float RightMarginInches = 0.08f;
        private const float BottomMarginInches = 0.12f;

        private readonly ReceiptData _receipt;
        private readonly bool _isNarrow;
        private readonly int _paperWidthHundredths;
        // Drawable width and left offset, computed at print time from the printer's printable
        // area with margins applied.
        private float _contentWidthInches;
        /// <summary>
        /// _contentWidthInches stays 0 until CreatePrintDocument sets it, so OnPrintPage depends on
        /// that method having run first.
        /// </summary>
        private float _contentOffsetXInches = LeftMarginInches;

        public ReceiptRenderer(ReceiptData receipt)
        {
            _receipt = receipt;
            // True only when PaperSize is "58mm" in any letter case; null or any other value
            // selects the wide layout.
            _isNarrow = receipt.PaperSize?.ToLower() == "58mm";
            // Page width in hundredths of an inch, the unit PaperSize uses: 230 (2.30 in) for
            // narrow paper, 320 (3.20 in) otherwise.
            _paperWidthHundredths = _isNarrow ? 230 : 320;
        }

        public PrintDocument CreatePrintDocument(string printerName)
        {
            // Zero page margins leave all spacing to the inch constants and the printable-area
            // math below.
            var doc = new PrintDocument
            {
                PrinterSettings = { PrinterName = printerName },
                DefaultPageSettings = { Margins = new Margins(0, 0, 0, 0) }
            };

            // The custom width is set before PrintableArea is read, and the 100-hundredths height
            // is replaced further down once the content has been measured.
            doc.DefaultPageSettings.PaperSize = new PaperSize(
                _isNarrow ? "Custom58mm" : "Custom80mm",
                _paperWidthHundredths, 100);

            // Lay out against the PRINTER's real printable area (queried from the driver), not assumed
            // hardware bounds. Each edge gets at least the margin, and content is centered horizontally.
            var pa = doc.DefaultPageSettings.PrintableArea;
            // PrintableArea is in hundredths of an inch, so its width and X are divided by 100 to
            // match the inch-based layout.
            var printableWidth = pa.Width / 100f;
            var printableOffset = pa.X / 100f; // where the printable area starts, from the page's left edge
            var paperWidth = _paperWidthHundredths / 100f;

            // A zero printable width, or one at least as wide as the paper, is ignored and content
            // spans the paper minus both margins: on wide paper 3.20 − 0.08 − 0.08 = 3.04 in wide,
            // starting at x 0.08.
            if (printableWidth <= 0 || printableWidth >= paperWidth)
            {
                _contentOffsetXInches = LeftMarginInches;
                _contentWidthInches = paperWidth - LeftMarginInches - RightMarginInches;
            }
            else
            {
                // Content is centered on the paper but clamped so it keeps a margin inside the
                // printable area. The upper bound is raised to at least minX, so Clamp never gets
                // min > max. The print Graphics starts at the printable area, so the offset is
                // taken back from the page's left edge to there.
                _contentWidthInches = printableWidth - LeftMarginInches - RightMarginInches;
                var centeredX = (paperWidth - _contentWidthInches) / 2f;
                var minX = printableOffset + LeftMarginInches;
                var maxX = printableOffset + printableWidth - RightMarginInches - _contentWidthInches;
                // Example on wide paper with a printable area 2.88 in wide starting at 0.16 in:
                // width 2.88 − 0.16 = 2.72, centeredX (3.20 − 2.72) / 2 = 0.24, minX 0.24, maxX
                // 0.16 + 2.88 − 0.08 − 2.72 = 0.24, so the clamp gives 0.24 and the stored offset
                // is 0.24 − 0.16 = 0.08.
                _contentOffsetXInches = Math.Clamp(centeredX, minX, Math.Max(minX, maxX)) - printableOffset;
            }

            // Size the page to its actual content so there's no dead space below the last line.
            var height = MeasureContentHeight();
            // A new PaperSize with the same name and width replaces the first, now carrying the
            // measured height in hundredths.
            doc.DefaultPageSettings.PaperSize = new PaperSize(
                _isNarrow ? "Custom58mm" : "Custom80mm",
                _paperWidthHundredths, height);

            // OnPrintPage reads the offset and width computed above, and the handler is attached
            // only after they are set.
            doc.PrintPage += OnPrintPage;
            return doc;
        }

        /// <summary>Natural content height (hundredths of an inch) for this receipt.</summary>
        private int MeasureContentHeight()
        {
            // A 1×1 bitmap supplies a Graphics for MeasureString; its page unit and text hint
            // match OnPrintPage so that measured heights agree with printed ones.
            using var bmp = new Bitmap(1, 1);
            using var g = Graphics.FromImage(bmp);
            g.PageUnit = GraphicsUnit.Inch;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            var fonts = GetFonts();
            var bounds = GetPageBounds(g);
            // The bottom margin is added only here, on top of the padding that RenderReceipt
            // already includes in its return value.
            var y = RenderReceipt(g, fonts, bounds, measureOnly: true) + BottomMarginInches;
            // Both passes create their own seven fonts through GetFonts and dispose all of them
            // once the pass is done.
            foreach (var font in new[] { fonts.header, fonts.restaurantName, fonts.mono, fonts.small, fonts.monoBold, fonts.total, fonts.label }) font.Dispose();
            // Converts inches to hundredths and truncates the fraction: a measured 5.437 in
            // becomes 543.
            return (int)(y * 100f);
        }

        private void OnPrintPage(object? sender, PrintPageEventArgs e)
        {
            var g = e.Graphics!;
            // With inch units, every coordinate and constant in this class reads in inches,
            // including the 0.008 in pen width used for dividers.
            g.PageUnit = GraphicsUnit.Inch;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;

            var fonts = GetFonts();
            var bounds = GetPageBounds(g);

            RenderReceipt(g, fonts, bounds, measureOnly: false);
            foreach (var font in new[] { fonts.header, fonts.restaurantName, fonts.mono, fonts.small, fonts.monoBold, fonts.total, fonts.label }) font.Dispose();

            // The page height was set to the measured content height, so the whole receipt goes on
            // a single page.
            e.HasMorePages = false;
        }

        private RectangleF GetPageBounds(Graphics graphics)
        {
            var pageHeightInches = 100f; // arbitrary tall value; content is drawn sequentially
            // x is relative to the Graphics origin; y always starts at 0 because callers track
            // their own position down the page.
            return new RectangleF(_contentOffsetXInches, 0, _contentWidthInches, pageHeightInches);
        }

        /// <summary>
        /// Returns fresh Font instances on every call, which the caller disposes, with matched sizes
        /// for the narrow and wide layouts. Tuple positions are fixed, so the caller's field names
        /// decide each font's use.
        /// </summary>
        private (Font header, Font restaurantName, Font mono, Font small, Font monoBold, Font total, Font label) GetFonts()
        {
            // Both layouts fill the same seven roles, and each narrow size is 0.5 to 1 point
            // smaller than its wide counterpart.
            if (_isNarrow)
            {
                return (
                    new Font("Segoe UI", 10f, FontStyle.Bold),
                    new Font("Courier New", 11f, FontStyle.Bold), // RESTAURANT NAME
                    new Font("Courier New", 9f, FontStyle.Regular),
                    new Font("Courier New", 8f, FontStyle.Regular),
                    new Font("Courier New", 9f, FontStyle.Bold),
                    new Font("Courier New", 10f, FontStyle.Bold),
                    new Font("Courier New", 7f, FontStyle.Regular)
                );
            }
            else
            {
                return (
                    new Font("Segoe UI", 11f, FontStyle.Bold),
                    new Font("Courier New", 12f, FontStyle.Bold), // RESTAURANT NAME
                    new Font("Courier New", 10f, FontStyle.Regular),
                    new Font("Courier New", 9f, FontStyle.Regular),
                    new Font("Courier New", 10f, FontStyle.Bold),
                    new Font("Courier New", 11f, FontStyle.Bold),
                    new Font("Courier New", 7.5f, FontStyle.Regular)
                );
            }
        }

        private float RenderReceipt(
            Graphics graphics,
            (Font header, Font restaurantName, Font mono, Font small, Font monoBold, Font total, Font label) fonts,
            RectangleF bounds,
            bool measureOnly)
        {
            // All text is black; bolds + larger fonts for the restaurant name, totals and the
            // cancellation callout carry the hierarchy.
            var brush = Brushes.Black;
            // The first block starts 0.08 in below the top edge, the same value as the left
            // margin.
            float y = LeftMarginInches;

            // Avatar — logo if uploaded, otherwise a black square with the restaurant initial
            y = DrawAvatar(graphics, _receipt.RestaurantName, _receipt.RestaurantLogo, fonts.header, bounds, y, measureOnly);

            // Restaurant name — prints large and bold.
            if (!string.IsNullOrEmpty(_receipt.RestaurantName))
            {
                y = DrawCenteredText(graphics, _receipt.RestaurantName, fonts.restaurantName, brush, bounds, y, measureOnly);
            }
            if (!string.IsNullOrEmpty(_receipt.RestaurantAddress))
            {
                y = DrawCenteredWrapped(graphics, _receipt.RestaurantAddress, fonts.small, brush, bounds, y, measureOnly);
            }
            if (!string.IsNullOrEmpty(_receipt.RestaurantContact))
            {
                y = DrawCenteredText(graphics, _receipt.RestaurantContact, fonts.small, brush, bounds, y, measureOnly);
            }

            y += 0.08f; // extra air before the first divider
            y = DrawDivider(graphics, fonts.mono, brush, bounds, y, '-', measureOnly);
            y += 0.06f;

            if (!string.IsNullOrEmpty(_receipt.OrderType))
            {
                y = DrawCenteredText(graphics, _receipt.OrderType.ToUpperInvariant(), fonts.label, brush, bounds, y, measureOnly);
                y += 0.012f;
            }

            // The order number takes precedence; the receipt number is used only when the order
            // number is null or empty, and the line is skipped if both are empty.
            var orderLabel = !string.IsNullOrEmpty(_receipt.OrderNumber) ? _receipt.OrderNumber : _receipt.ReceiptNumber;
            if (!string.IsNullOrEmpty(orderLabel))
            {
                y = DrawCenteredText(graphics, orderLabel!, fonts.total, brush, bounds, y, measureOnly);
            }

            if (!string.IsNullOrEmpty(_receipt.DateTime))
            {
                y = DrawCenteredText(graphics, _receipt.DateTime, fonts.small, brush, bounds, y, measureOnly);
            }

            if (!string.IsNullOrEmpty(_receipt.Table))
            {
                y += 0.012f;
                y = DrawCenteredText(graphics, "Table " + _receipt.Table, fonts.small, brush, bounds, y, measureOnly);
            }

            // Cancellation marker — bold, between two dividers
            if (string.Equals(_receipt.Type, "cancellation", StringComparison.OrdinalIgnoreCase))
            {
                // Type must equal "cancellation" ignoring case; any other value prints no marker
                // and adds no spacing.
                y += 0.03f;
                y = DrawDivider(graphics, fonts.mono, brush, bounds, y, '-', measureOnly);
                y = DrawCenteredText(graphics, "CANCELLED", fonts.monoBold, brush, bounds, y, measureOnly);
                y = DrawDivider(graphics, fonts.mono, brush, bounds, y, '-', measureOnly);
            }

            y += 0.08f; // breathing room above the divider before items
            y = DrawDivider(graphics, fonts.mono, brush, bounds, y, '-', measureOnly);
            y += 0.05f;

            // Items
            if (_receipt.Items.Count > 0)
            {
                // The column header appears only when there is at least one item, and both of its
                // columns use the label font.
                y = DrawItemLine(graphics, brush, bounds, y, "Qty  Item", "Amount", fonts.label, fonts.label, measureOnly);
                y += 0.03f;
            }

            foreach (var item in _receipt.Items)
            {
                // Qty is formatted as an integer, so a quantity of 2 with the name Soup gives "2 x
                // Soup".
                var qtyName = $"{item.Qty} x {item.Name}";
                // A null total is passed as an empty string, which gives the left text the full
                // width and draws no right column.
                y = DrawItemLine(
                    graphics,
                    brush,
                    bounds,
                    y,
                    qtyName,
                    item.TotalPrice ?? "",
                    fonts.mono,
                    fonts.mono,
                    measureOnly);

                // Details under an item print in a fixed order, each indented 0.15 in: variation,
                // unit price followed by " each", every modifier, then notes.
                if (!string.IsNullOrEmpty(item.VariationName))
                {
                    y = DrawIndentedText(graphics, item.VariationName!, fonts.small, brush, bounds.X, y, bounds.Width, measureOnly);
                }

                if (!string.IsNullOrEmpty(item.UnitPrice))
                {
                    y = DrawIndentedText(graphics, item.UnitPrice + " each", fonts.label, brush, bounds.X, y, bounds.Width, measureOnly);
                }

                foreach (var mod in item.Modifiers)
                {
                    y = DrawIndentedText(graphics, mod, fonts.small, brush, bounds.X, y, bounds.Width, measureOnly);
                }

                if (!string.IsNullOrEmpty(item.Notes))
                {
                    y = DrawIndentedText(graphics, item.Notes!, fonts.small, brush, bounds.X, y, bounds.Width, measureOnly);
                }

                // 0.05 in after each item keeps consecutive items visually apart.
                y += 0.05f;
            }

            y += 0.06f;
            y = DrawDivider(graphics, fonts.mono, brush, bounds, y, '-', measureOnly);
            y += 0.05f;

            // Totals
            if (!string.IsNullOrEmpty(_receipt.Subtotal))
            {
                y = DrawLabeledAmount(graphics, fonts.small, brush, bounds, y, "Subtotal", _receipt.Subtotal!, measureOnly);
            }

            // Each adjustment list prints one row per entry, in the order taxes, discounts,
            // service charges, delivery charges. A null label falls back to a generic word and a
            // null amount prints "0.00", and amounts are printed exactly as supplied, with no
            // arithmetic.
            foreach (var tax in _receipt.Taxes)
            {
                y = DrawLabeledAmount(graphics, fonts.small, brush, bounds, y, tax.Label ?? "Tax", tax.Amount ?? "0.00", measureOnly);
            }

            foreach (var discount in _receipt.Discounts)
            {
                y = DrawLabeledAmount(graphics, fonts.small, brush, bounds, y, discount.Label ?? "Discount", discount.Amount ?? "0.00", measureOnly);
            }

            foreach (var svc in _receipt.ServiceCharges)
            {
                y = DrawLabeledAmount(graphics, fonts.small, brush, bounds, y, svc.Label ?? "Service", svc.Amount ?? "0.00", measureOnly);
            }

            foreach (var charge in _receipt.DeliveryCharges)
            {
                y = DrawLabeledAmount(graphics, fonts.small, brush, bounds, y, charge.Label ?? "Delivery", charge.Amount ?? "0.00", measureOnly);
            }

            if (!string.IsNullOrEmpty(_receipt.Total))
            {
                // Only a non-empty total gets the double-line divider and the larger bold total
                // font.
                y += 0.07f;
                y = DrawDivider(graphics, fonts.mono, brush, bounds, y, '=', measureOnly);
                y += 0.03f;
                y = DrawLabeledAmount(graphics, fonts.total, brush, bounds, y, "TOTAL", _receipt.Total!, measureOnly);
            }

            y += 0.06f;
            y = DrawDivider(graphics, fonts.mono, brush, bounds, y, '-', measureOnly);
            y += 0.05f;

            // Payment — bold so the status reads at a glance against the totals above it
            if (!string.IsNullOrEmpty(_receipt.PaymentMethod))
            {
                y += 0.01f;
                // The PAID line appears for any non-empty payment method, shown upper-cased.
                y = DrawCenteredText(graphics, "PAID · " + _receipt.PaymentMethod!.ToUpperInvariant(), fonts.monoBold, brush, bounds, y, measureOnly);
            }

            // Cash received and change print only when the method is "cash" in any letter case;
            // for other methods these fields are ignored even if they are set.
            if (string.Equals(_receipt.PaymentMethod, "cash", StringComparison.OrdinalIgnoreCase))
            {
                if (!string.IsNullOrEmpty(_receipt.AmountPaid))
                {
                    y = DrawLabeledAmount(graphics, fonts.small, brush, bounds, y, "Cash received", _receipt.AmountPaid!, measureOnly);
                }

                if (!string.IsNullOrEmpty(_receipt.Change))
                {
                    y = DrawLabeledAmount(graphics, fonts.small, brush, bounds, y, "Change", _receipt.Change!, measureOnly);
                }
            }

            y += 0.08f;
            y = DrawDivider(graphics, fonts.mono, brush, bounds, y, '-', measureOnly);

            // Review card — QR code, then a short caption
            if (!string.IsNullOrEmpty(_receipt.ReviewUrl))
            {
                y += 0.08f;
                y = DrawQrCode(graphics, _receipt.ReviewUrl!, bounds, y, measureOnly);
                y = DrawCenteredText(graphics, "SCAN TO RATE US ON GOOGLE", fonts.label, brush, bounds, y, measureOnly);
                y += 0.07f;
            }

            // Footer
            if (!string.IsNullOrEmpty(_receipt.Footer))
            {
                y = DrawCenteredText(graphics, _receipt.Footer!, fonts.small, brush, bounds, y, measureOnly);
            }

            y += 0.07f;
            // This fixed attribution line prints on every receipt, after the optional footer.
            y = DrawCenteredText(graphics, "Powered by Velnevo", fonts.label, brush, bounds, y, measureOnly);

            y += 0.16f; // extra bottom padding before the cut (prevents clipping the final line)
            // The returned y is the full content height in inches; MeasureContentHeight uses it,
            // and OnPrintPage discards it.
            return y;
        }

        /// <summary>Rounded-square avatar: the restaurant logo image if one is uploaded (cached locally
        /// after first fetch for offline use), otherwise a black square with the restaurant's
        /// initial — also the fallback if the logo can't be fetched/decoded.</summary>
        private float DrawAvatar(Graphics g, string? name, string? logoUrl, Font font,
                                 RectangleF bounds, float y, bool measureOnly)
        {
            // Nothing is drawn or reserved when both the name and the logo URL are empty.
            if (string.IsNullOrEmpty(name) && string.IsNullOrEmpty(logoUrl)) return y;
            // The avatar side is 0.30 in on narrow paper and 0.36 in on wide paper, centered
            // horizontally in the content bounds.
            var size = _isNarrow ? 0.30f : 0.36f;
            var x = bounds.X + (bounds.Width - size) / 2;

            // The logo is fetched only in the print pass, so measuring never touches the network
            // or disk.
            if (!measureOnly)
            {
                var logo = TryGetLogoImage(logoUrl);
                if (logo != null)
                {
                    using var roundedSquare = new System.Drawing.Drawing2D.GraphicsPath();
                    var rect = new RectangleF(x, y, size, size);
                    // rounded square avatar with a 22% corner radius; the logo is drawn into it
                    var r = size * 0.22f;
                    // Four quarter arcs trace the corners clockwise from the top-left, and
                    // CloseFigure joins them with straight edges. For the wide 0.36 in avatar, r
                    // is 0.0792, so each arc spans a 0.1584 in square.
                    roundedSquare.AddArc(rect.X, rect.Y, r * 2, r * 2, 180, 90);
                    roundedSquare.AddArc(rect.Right - r * 2, rect.Y, r * 2, r * 2, 270, 90);
                    roundedSquare.AddArc(rect.Right - r * 2, rect.Bottom - r * 2, r * 2, r * 2, 0, 90);
                    roundedSquare.AddArc(rect.X, rect.Bottom - r * 2, r * 2, r * 2, 90, 90);
                    roundedSquare.CloseFigure();
                    // The previous clip and interpolation mode are saved and restored after
                    // drawing, so later text is not clipped to the avatar shape.
                    var prevClip = g.Clip;
                    var prevInterp = g.InterpolationMode;
                    g.SetClip(roundedSquare);
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(logo, rect);
                    g.Clip = prevClip;
                    g.InterpolationMode = prevInterp;
                }
                else if (!string.IsNullOrWhiteSpace(name))
                {
                    // A whitespace-only name with no loadable logo skips both branches, leaving
                    // the reserved square blank.
                    g.FillRectangle(Brushes.Black, x, y, size, size);
                    // Whitespace-only names never reach this point, so after Trim the string has
                    // at least one character for Substring to take.
                    var initial = name.Trim().Substring(0, 1).ToUpperInvariant();
                    using var format = new StringFormat(StringFormat.GenericTypographic)
                    {
                        Alignment = StringAlignment.Center,
                        LineAlignment = StringAlignment.Center
                    };
                    g.DrawString(initial, font, Brushes.White, new RectangleF(x, y, size, size), format);
                }
            }
            // Advances by the avatar side plus 0.04 in, the same in both passes.
            return y + size + 0.04f;
        }

        /// <summary>
        /// A single HttpClient is shared by all renderer instances for logo downloads.
        /// </summary>
        private static readonly System.Net.Http.HttpClient LogoHttp = new();
        /// <summary>
        /// Keyed by the exact URL string and shared across instances for the life of the process.
        /// It also stores null for URLs that failed, so such a URL is not tried again.
        /// </summary>
        private static readonly Dictionary<string, Image?> LogoCache = new();

        /// <summary>Fetch (and cache to disk) the restaurant logo; null if there's no URL/it can't load.</summary>
        private static Image? TryGetLogoImage(string? url)
        {
            if (string.IsNullOrWhiteSpace(url)) return null;
            // The lock covers only dictionary reads and writes, not the load; two callers with the
            // same new URL can both load it, and the later write stays.
            lock (LogoCache) { if (LogoCache.TryGetValue(url, out var cached)) return cached; }
            Image? img = null;
            try
            {
                // Logo files are kept in a cache folder under the user's roaming application data,
                // created if it does not exist.
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SolsaVik", "cache");
                Directory.CreateDirectory(dir);
                var urlHash = SHA256.HashData(Encoding.UTF8.GetBytes(url));
                // The file name is "logo-" plus the first 8 bytes of the URL's SHA-256 as 16
                // lowercase hex characters, so each URL maps to the same file on every run.
                var path = Path.Combine(dir, "logo-" + Convert.ToHexString(urlHash, 0, 8).ToLowerInvariant());
                byte[] bytes;
                // An existing file is used without contacting the network, so a changed image at
                // the same URL keeps printing the stored copy.
                if (File.Exists(path)) bytes = File.ReadAllBytes(path);
                else
                {
                    // The download is limited to 4 seconds and waited on synchronously because the
                    // print handler that reaches here is itself synchronous.
                    using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(4));
                    bytes = LogoHttp.GetByteArrayAsync(url, cts.Token).GetAwaiter().GetResult();
                    File.WriteAllBytes(path, bytes);
                }
                using var ms = new MemoryStream(bytes);
                // The image is copied into a new Bitmap, so it no longer depends on the
                // MemoryStream or the decoded image, both disposed at the end of this scope.
                using var decoded = Image.FromStream(ms);
                img = new Bitmap(decoded);
            }
            catch { }
            // Any exception above leaves img null; the result, either an image or null, is cached
            // for this URL, and DrawAvatar then falls back to the initial.
            lock (LogoCache) { LogoCache[url] = img; }
            return img;
        }

        /// <summary>Generate and draw the review QR code for the given URL.</summary>
        private float DrawQrCode(Graphics g, string url, RectangleF bounds, float y, bool measureOnly)
        {
            // The QR side is 0.78 in on narrow paper and 0.95 in on wide paper, and this space is
            // reserved in both passes.
            var size = _isNarrow ? 0.78f : 0.95f;
            if (!measureOnly)
            {
                try
                {
                    using var gen = new QRCodeGenerator();
                    // Error correction level M; the bitmap has 12 pixels per module with quiet
                    // zones and is scaled down into the size square, centered horizontally.
                    using var data = gen.CreateQrCode(url, QRCodeGenerator.ECCLevel.M);
                    using var code = new QRCode(data);
                    using var bmp = code.GetGraphic(12, Color.Black, Color.White, drawQuietZones: true);
                    g.DrawImage(bmp, bounds.X + (bounds.Width - size) / 2, y, size, size);
                }
                catch { }
            }
            // Advances by the size plus 0.04 in even if generation or drawing threw, so the
            // measured height stays valid.
            return y + size + 0.04f;
        }

        private float DrawCenteredWrapped(Graphics g, string text, Font font, Brush brush, RectangleF bounds, float y, bool measureOnly)
        {
            using var format = new StringFormat(StringFormat.GenericTypographic)
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Near,
                Trimming = StringTrimming.None
            };

            // The width bound makes the text wrap, and the 1000 in height places no practical
            // limit on the number of lines.
            var measured = g.MeasureString(text, font, new SizeF(bounds.Width, 1000f), format);
            // The draw rectangle is 0.02 in taller than the measured text, while y advances by the
            // measured height plus 0.015 in.
            var height = measured.Height + 0.02f;

            if (!measureOnly)
            {
                var textRect = new RectangleF(bounds.X, y, bounds.Width, height);
                g.DrawString(text, font, brush, textRect, format);
            }

            return y + measured.Height + 0.015f;
        }

        private float DrawText(Graphics g, string text, Font font, Brush brush, float x, float y, float width, bool measureOnly)
        {
            // GenericTypographic removes GDI+'s default padding, so measured heights fit the text
            // tightly.
            using var format = new StringFormat(StringFormat.GenericTypographic)
            {
                Alignment = StringAlignment.Near,
                LineAlignment = StringAlignment.Near,
                Trimming = StringTrimming.None
            };

            // Measure height only
            if (measureOnly)
            {
                var measuredReal = g.MeasureString(text, font, new SizeF(width, 1000f), format);
                return y + measuredReal.Height + 0.015f;
            }

            var textRect = new RectangleF(x, y, width, 100f);
            g.DrawString(text, font, brush, textRect, format);

            // Both branches measure at the same width and add the same 0.015 in gap, so the
            // measure and print passes advance alike.
            var measured = g.MeasureString(text, font, new SizeF(width, 100f), format);
            return y + measured.Height + 0.015f;
        }

        private float DrawWrappedText(Graphics g, string text, Font font, Brush brush, float x, float y, float width, bool measureOnly)
        {
            return DrawText(g, text, font, brush, x, y, width, measureOnly);
        }

        private float DrawCenteredText(Graphics g, string text, Font font, Brush brush, RectangleF bounds, float y, bool measureOnly)
        {
            // Works like DrawText, but centers each line across the full bounds width.
            using var format = new StringFormat(StringFormat.GenericTypographic)
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Near,
                Trimming = StringTrimming.None
            };

            if (measureOnly)
            {
                var measuredReal = g.MeasureString(text, font, new SizeF(bounds.Width, 1000f), format);
                return y + measuredReal.Height + 0.015f;
            }

            var textRect = new RectangleF(bounds.X, y, bounds.Width, 100f);
            g.DrawString(text, font, brush, textRect, format);

            var measured = g.MeasureString(text, font, new SizeF(bounds.Width, 100f), format);
            return y + measured.Height + 0.015f;
        }

        private float DrawIndentedText(Graphics g, string text, Font font, Brush brush, float x, float y, float width, bool measureOnly)
        {
            // Indented text starts 0.15 in further right and is 0.15 in narrower, so it still ends
            // at the right edge.
            var indent = 0.15f;
            return DrawText(g, text, font, brush, x + indent, y, width - indent, measureOnly);
        }

        private float DrawItemLine(
            Graphics g,
            Brush brush,
            RectangleF bounds,
            float y,
            string leftText,
            string rightText,
            Font leftFont,
            Font rightFont,
            bool measureOnly)
        {
            var rightWidth = 0f;
            if (!string.IsNullOrEmpty(rightText))
            {
                // The amount is measured without a width limit, and 0.05 in is added as a gap
                // before it.
                rightWidth = g.MeasureString(rightText, rightFont).Width + 0.05f;
            }

            // Example: with bounds 2.72 in wide and an amount 0.45 in wide, the right column is
            // 0.50 and the left text wraps within 2.22.
            var leftWidth = bounds.Width - rightWidth;
            // The row height comes only from the left text; the amount is drawn as one line at the
            // same y.
            var height = DrawText(g, leftText, leftFont, brush, bounds.X, y, leftWidth, measureOnly) - y;

            if (!string.IsNullOrEmpty(rightText) && !measureOnly)
            {
                using var format = new StringFormat(StringFormat.GenericTypographic)
                {
                    Alignment = StringAlignment.Far,
                    LineAlignment = StringAlignment.Near
                };

                // The amount is right-aligned within its own column, so its right edge meets the
                // content's right edge.
                var rightRect = new RectangleF(bounds.X + leftWidth, y, rightWidth, 100f);
                g.DrawString(rightText, rightFont, brush, rightRect, format);
            }

            return y + height;
        }

        private float DrawLabeledAmount(
            Graphics g,
            Font font,
            Brush brush,
            RectangleF bounds,
            float y,
            string label,
            string amount,
            bool measureOnly)
        {
            // The unconstrained amount width fixes the label's width, so a long label wraps
            // instead of overlapping the amount.
            var amountSize = g.MeasureString(amount, font);
            var amountWidth = amountSize.Width + 0.05f;
            var labelWidth = bounds.Width - amountWidth;

            if (measureOnly)
            {
                var measuredLabel = g.MeasureString(label, font, new SizeF(labelWidth, 1000), StringFormat.GenericTypographic);
                var measuredAmount = g.MeasureString(amount, font);
                // The row advances by the taller of the label and the amount plus 0.015 in, the
                // same value the drawing branch returns.
                return y + Math.Max(measuredLabel.Height, measuredAmount.Height) + 0.015f;
            }

            using var labelFormat = new StringFormat(StringFormat.GenericTypographic)
            {
                Alignment = StringAlignment.Near
            };

            var labelRect = new RectangleF(bounds.X, y, labelWidth, 100f);
            g.DrawString(label, font, brush, labelRect, labelFormat);

            using var amountFormat = new StringFormat(StringFormat.GenericTypographic)
            {
                Alignment = StringAlignment.Far,
                LineAlignment = StringAlignment.Near
            };

            var amountRect = new RectangleF(bounds.X + labelWidth, y, amountWidth, 100f);
            g.DrawString(amount, font, brush, amountRect, amountFormat);

            var labelSizeMeasured = g.MeasureString(label, font, new SizeF(labelWidth, 1000), StringFormat.GenericTypographic);
            var amountSizeMeasured = g.MeasureString(amount, font);

            return y + Math.Max(labelSizeMeasured.Height, amountSizeMeasured.Height) + 0.015f;
        }

        private float DrawDivider(Graphics g, Font font, Brush brush, RectangleF bounds, float y, char c, bool measureOnly)
        {
            if (!measureOnly)
            {
                using var pen = new Pen(Color.Black, 0.008f);
                // '.' = dotted line, '-' = dashed line, '=' = two solid lines
                if (c == '.') pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot;
                else if (c == '-') pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                if (c == '=')
                {
                    g.DrawLine(pen, bounds.X, y + 0.006f, bounds.Right, y + 0.006f);
                    g.DrawLine(pen, bounds.X, y + 0.024f, bounds.Right, y + 0.024f);
                }
                else
                {
                    g.DrawLine(pen, bounds.X, y + 0.015f, bounds.Right, y + 0.015f);
                }
            }
            // Every divider advances 0.038 in whatever its style, so the measure and print passes
            // agree.
            return y + 0.03f + 0.008f;
        }
    }
}
