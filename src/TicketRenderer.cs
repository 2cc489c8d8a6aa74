/*
 * Lays out an order or cancellation ticket on roll paper and prints it through GDI+.
 * CreatePrintDocument must run before printing: it works out the content width and left offset
 * from the printer's printable area, then calls Render on a 1×1 bitmap in measure mode to size the
 * page length, and only then attaches OnPrintPage. Both passes call Render with the same fonts and
 * bounds. Every draw helper returns the next y position, so the measured height and the printed
 * height come from the same arithmetic. Each pass creates its own fonts and disposes them
 * afterwards.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Text.RegularExpressions;

namespace Velnevo.Windows;

/// <summary>
/// Draws an order ticket into a thermal-paper-sized print document using GDI+.
/// Drawing coordinates are in inches; paper sizes are in hundredths of an inch.
/// </summary>
public class TicketRenderer
{
    private const float LeftMarginInches = 0.08f;
    private const float RightMarginInches = 0.08f;
    private const float BottomMarginInches = 0.12f;

    private readonly TicketData _ticket;
    private readonly bool _isNarrow;
    private readonly int _paperWidthHundredths;
    /// <summary>
    /// Stays 0 until CreatePrintDocument sets it, so PageBounds gives a zero-width block if called
    /// earlier.
    /// </summary>
    private float _contentWidthInches;
    private float _contentOffsetXInches = LeftMarginInches;

    public TicketRenderer(TicketData ticket)
    {
        _ticket = ticket;
        // A null PaperSize or any value other than "58mm", in any case, selects the 80mm width of
        // 320 hundredths.
        _isNarrow = ticket.PaperSize?.ToLower() == "58mm";
        _paperWidthHundredths = _isNarrow ? 230 : 320; // ~58mm / ~80mm
    }

    public PrintDocument CreatePrintDocument(string printerName)
    {
        var doc = new PrintDocument
        {
            PrinterSettings = { PrinterName = printerName },
            DefaultPageSettings = { Margins = new Margins(0, 0, 0, 0) }
        };
        // Placeholder height of 100 hundredths (one inch), replaced at the end of this method once
        // the content height is known.
        doc.DefaultPageSettings.PaperSize = new PaperSize(_isNarrow ? "Custom58mm" : "Custom80mm", _paperWidthHundredths, 100);

        // PrintableArea is in hundredths of an inch, so these values are divided by 100 to give
        // inches.
        var printable = doc.DefaultPageSettings.PrintableArea;
        var printableWidth = printable.Width / 100f;
        var printableX = printable.X / 100f;
        var paperWidth = _paperWidthHundredths / 100f;

        // Example for 80mm paper (3.20 in) with a printable width of 2.88 and X of 0.16: content
        // width is 2.72, centredX is 0.24, minX and maxX are both 0.24, and the offset is 0.24 -
        // 0.16 = 0.08.
        if (printableWidth > 0 && printableWidth < paperWidth)
        {
            _contentWidthInches = printableWidth - LeftMarginInches - RightMarginInches;
            var centeredX = (paperWidth - _contentWidthInches) / 2f;
            var minX = printableX + LeftMarginInches;
            var maxX = printableX + printableWidth - RightMarginInches - _contentWidthInches;
            // The clamp keeps the centred block inside the printable strip. Math.Max stops a max
            // below min from throwing when the strip is too narrow for both margins. The print
            // Graphics starts at the printable area, so printableX is taken back off.
            _contentOffsetXInches = Math.Clamp(centeredX, minX, Math.Max(minX, maxX)) - printableX;
        }
        else
        {
            // Used when the printable width is unknown (0) or covers the whole paper. Content then
            // spans the paper minus both margins: 3.04 in for 80mm and 2.14 in for 58mm.
            _contentOffsetXInches = LeftMarginInches;
            _contentWidthInches = paperWidth - LeftMarginInches - RightMarginInches;
        }

        // Size the paper to the measured content height plus the bottom margin
        // so it feeds just past the last line.
        var height = MeasureContentHeight();
        // The height is in hundredths of an inch, as returned by MeasureContentHeight.
        doc.DefaultPageSettings.PaperSize = new PaperSize(_isNarrow ? "Custom58mm" : "Custom80mm", _paperWidthHundredths, height);
        doc.PrintPage += OnPrintPage;
        return doc;
    }

    /// <summary>
    /// Measures the rendered content height (inches, as hundredths) using the same
    /// drawing routine as printing, so the fed length matches what is drawn.
    /// </summary>
    private int MeasureContentHeight()
    {
        // The bitmap only supplies a Graphics object for MeasureString. Nothing drawn on it is
        // kept.
        using var bmp = new Bitmap(1, 1);
        using var g = Graphics.FromImage(bmp);
        // Inch units match the print pass, so the measured sizes are in the same units as the
        // printed ones.
        g.PageUnit = GraphicsUnit.Inch;
        var fonts = GetFonts();
        var contentBounds = PageBounds();
        var height = Render(g, fonts, contentBounds, measureOnly: true);
        foreach (var font in new[] { fonts.header, fonts.title, fonts.body, fonts.small, fonts.qty, fonts.station, fonts.strikeout }) font.Dispose();
        // Example: 4.50 in of content plus the 0.12 bottom margin gives 462 hundredths. The cast
        // truncates any fraction.
        return (int)((height + BottomMarginInches) * 100f);
    }

    private void OnPrintPage(object sender, PrintPageEventArgs e)
    {
        var g = e.Graphics!;
        g.PageUnit = GraphicsUnit.Inch;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
        var fonts = GetFonts();
        var drawBounds = PageBounds();
        Render(g, fonts, drawBounds, measureOnly: false);
        foreach (var font in new[] { fonts.header, fonts.title, fonts.body, fonts.small, fonts.qty, fonts.station, fonts.strikeout }) font.Dispose();
        // The page length was sized to the whole ticket, so a single page is always enough.
        e.HasMorePages = false;
    }

    private RectangleF PageBounds()
    {
        // The 100-inch height is never read: each helper builds its own rectangle from y and the
        // width.
        return new RectangleF(_contentOffsetXInches, 0, _contentWidthInches, 100f);
    }

    /// <summary>
    /// New fonts are created on every call, and the caller disposes them after rendering. Both the
    /// measure pass and the print pass call this, so the sizes always match.
    /// </summary>
    private (Font header, Font title, Font body, Font small, Font qty, Font station, Font strikeout) GetFonts()
    {
        // Point sizes shrink for 58mm paper so that lines fit the narrower content width.
        var titlePt = _isNarrow ? 13f : 16f;
        var stationPt = _isNarrow ? 12f : 14f;
        var bodyPt = _isNarrow ? 8.5f : 10f;
        var smallPt = _isNarrow ? 7.5f : 8.5f;
        return (
            header: new Font("Courier New", _isNarrow ? 7f : 8f, FontStyle.Bold),
            title: new Font("Segoe UI", titlePt, FontStyle.Bold),
            body: new Font("Courier New", bodyPt, FontStyle.Regular),
            small: new Font("Courier New", smallPt, FontStyle.Regular),
            qty: new Font("Courier New", bodyPt, FontStyle.Bold),
            station: new Font("Courier New", stationPt, FontStyle.Bold),
            strikeout: new Font("Courier New", bodyPt, FontStyle.Bold | FontStyle.Strikeout)
        );
    }

    /// <summary>
    /// Renders the ticket. When measureOnly is true, no pixels are drawn — only the
    /// total printed height is computed, which must mirror the real render exactly.
    /// </summary>
    private float Render(Graphics g, (Font header, Font title, Font body, Font small, Font qty, Font station, Font strikeout) fonts, RectangleF bounds, bool measureOnly)
    {
        var brush = Brushes.Black;
        var isCancellation = string.Equals(_ticket.Type, "cancellation", StringComparison.OrdinalIgnoreCase);
        // Top padding in inches. Every later step takes y and returns the position below what it
        // drew, and fixed gaps are added between sections.
        var y = 0.07f;

        y = DrawCentered(g, isCancellation ? "CANCELLATION TICKET" : "ORDER TICKET", fonts.header, brush, bounds, y, measureOnly);
        y += 0.02f;
        y = DrawCentered(g, (_ticket.StationName ?? "Kitchen").ToUpperInvariant(), fonts.title, brush, bounds, y, measureOnly);
        y = DrawDivider(g, fonts.small, brush, bounds, y, '.', measureOnly);
        y += 0.06f;

        if (!string.IsNullOrEmpty(_ticket.OrderNumber))
        {
            y = DrawCentered(g, _ticket.OrderNumber, fonts.qty, brush, bounds, y, measureOnly);
        }
        // Joins only the non-empty parts. An unknown source with an order time prints the time
        // alone, and if both are empty the line is skipped.
        var metaLine = string.Join(" · ", new[] { SourceLabel(), _ticket.OrderTime }.Where(s => !string.IsNullOrEmpty(s)));
        if (!string.IsNullOrEmpty(metaLine))
        {
            y = DrawCentered(g, metaLine, fonts.small, brush, bounds, y, measureOnly);
        }
        // A table takes priority over the order type. OrderTypeLabel returns "" for a null type,
        // and that skips the line.
        var orderLine = !string.IsNullOrEmpty(_ticket.Table) ? _ticket.Table! : OrderTypeLabel();
        if (!string.IsNullOrEmpty(orderLine))
        {
            y += 0.05f;
            y = DrawCentered(g, orderLine.ToUpperInvariant(), fonts.station, brush, bounds, y, measureOnly);
        }

        if (!string.IsNullOrEmpty(_ticket.Round))
        {
            y = DrawCentered(g, _ticket.Round!.ToUpperInvariant(), fonts.small, brush, bounds, y, measureOnly);
        }
        if (_ticket.IsReprint)
        {
            y = DrawCentered(g, "· REPRINT ·", fonts.header, brush, bounds, y, measureOnly);
        }

        y += 0.08f;
        y = DrawDivider(g, fonts.body, brush, bounds, y, '-', measureOnly);
        y += 0.05f;

        // On a cancellation, item names are drawn bold with strikeout. Otherwise they use the bold
        // quantity font.
        var itemNameFont = isCancellation ? fonts.strikeout : fonts.qty;

        foreach (var item in _ticket.Items)
        {
            // The quantity label is the count followed by ×, for example "2×", right-aligned
            // beside the name.
            y = DrawNameQty(g, fonts, brush, bounds, y, item.Name ?? "", $"{item.Qty}×", itemNameFont, measureOnly);
            if (!string.IsNullOrEmpty(item.VariationName))
            {
                y = DrawIndented(g, item.VariationName!, fonts.qty, brush, bounds, y, measureOnly);
            }
            foreach (var modifier in item.Modifiers)
            {
                y = DrawIndented(g, "+ " + StripModifierPrice(modifier), fonts.small, brush, bounds, y, measureOnly);
            }
            // A cancellation prints an item's reason and never its notes. A normal ticket prints
            // notes and never a reason.
            if (isCancellation)
            {
                if (!string.IsNullOrEmpty(item.Reason))
                {
                    y = DrawIndented(g, "Reason: " + item.Reason!, fonts.qty, brush, bounds, y, measureOnly);
                }
            }
            else if (!string.IsNullOrEmpty(item.Notes))
            {
                y = DrawIndented(g, "Note: " + item.Notes!, fonts.qty, brush, bounds, y, measureOnly);
            }
            y += 0.06f;
        }

        // Example: two items with quantities 2 and 1 print "2 ITEMS · 3 QTY". With no items, both
        // this divider and the summary are left out.
        if (_ticket.Items.Count > 0)
        {
            var totalQty = _ticket.Items.Sum(i => i.Qty);
            y = DrawDivider(g, fonts.body, brush, bounds, y, '-', measureOnly);
            y += 0.04f;
            var itemWord = _ticket.Items.Count == 1 ? "item" : "items";
            y = DrawCentered(g, $"{_ticket.Items.Count} {itemWord} · {totalQty} qty".ToUpperInvariant(), fonts.qty, brush, bounds, y, measureOnly);
        }

        if (!string.IsNullOrEmpty(_ticket.OrderNotes))
        {
            y += 0.07f;
            y = DrawWrapped(g, "Order notes: " + _ticket.OrderNotes, fonts.qty, brush, bounds, y, measureOnly);
        }

        if (isCancellation)
        {
            y += 0.08f;
            y = DrawCentered(g, "X  DO NOT PREPARE  X", fonts.qty, brush, bounds, y, measureOnly);
        }

        var footer = string.Join(" · ", new[] { _ticket.PrintedDate, _ticket.PrintedAt }.Where(s => !string.IsNullOrEmpty(s)));
        if (!string.IsNullOrEmpty(footer))
        {
            y += 0.08f;
            y = DrawCentered(g, "Printed " + footer, fonts.small, brush, bounds, y, measureOnly);
        }

        // Trailing space below the last line. MeasureContentHeight adds the bottom margin on top
        // of it.
        y += 0.16f;
        return y;
    }

    private static string StripModifierPrice(string modifier)
    {
        // Removes a trailing parenthesised price that starts with an optional + and "RM", plus
        // surrounding spaces, e.g. "Extra cheese (+RM2.00)" becomes "Extra cheese". A price placed
        // anywhere other than the end is left as is.
        return Regex.Replace(modifier, @"\s*\(\+?\s*RM[^)]*\)\s*$", "").Trim();
    }

    /// <summary>
    /// A null or unrecognised source maps to null, and the meta line filters that out.
    /// </summary>
    private string? SourceLabel() => _ticket.Source switch
    {
        "qr" => "QR Order",
        "pos" => "POS",
        "waiter" => "Waiter",
        _ => null
    };

    /// <summary>
    /// Unknown types only have underscores turned into spaces, e.g. "drive_thru" becomes "drive
    /// thru". An empty type stays empty.
    /// </summary>
    private string OrderTypeLabel() => (_ticket.OrderType ?? "") switch
    {
        "dine_in" => "Dine In",
        "takeaway" => "Takeaway",
        "delivery" => "Delivery",
        var t => t.Replace('_', ' ')
    };

    private float DrawText(Graphics g, string text, Font font, Brush brush, float x, float y, float width, bool measureOnly)
    {
        using var format = new StringFormat(StringFormat.GenericTypographic)
        {
            Alignment = StringAlignment.Near,
            LineAlignment = StringAlignment.Near,
            Trimming = StringTrimming.None
        };
        // The 1000-inch height limit leaves the height effectively unbounded, so this gives the
        // full wrapped height at the given width.
        var size = g.MeasureString(text, font, new SizeF(width, 1000f), format);
        var drawHeight = size.Height + 0.02f;
        if (!measureOnly)
        {
            var rect = new RectangleF(x, y, width, drawHeight);
            g.DrawString(text, font, brush, rect, format);
        }
        // The advance uses the measured height plus 0.015, not drawHeight, so it matches
        // DrawCentered and the measure pass.
        return y + size.Height + 0.015f;
    }

    private float DrawWrapped(Graphics g, string text, Font font, Brush brush, RectangleF bounds, float y, bool measureOnly)
    {
        return DrawText(g, text, font, brush, bounds.X, y, bounds.Width, measureOnly);
    }

    private float DrawCentered(Graphics g, string text, Font font, Brush brush, RectangleF bounds, float y, bool measureOnly)
    {
        using var format = new StringFormat(StringFormat.GenericTypographic)
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Near,
            Trimming = StringTrimming.None
        };
        var size = g.MeasureString(text, font, new SizeF(bounds.Width, 1000f), format);
        if (!measureOnly)
        {
            g.DrawString(text, font, brush, new RectangleF(bounds.X, y, bounds.Width, size.Height + 0.02f), format);
        }
        return y + size.Height + 0.015f;
    }

    private float DrawIndented(Graphics g, string text, Font font, Brush brush, RectangleF bounds, float y, bool measureOnly)
    {
        // The text moves 0.15 in right and loses the same amount of width, so the right edge stays
        // aligned with the other lines.
        var indent = 0.15f;
        return DrawText(g, text, font, brush, bounds.X + indent, y, bounds.Width - indent, measureOnly);
    }

    private float DrawNameQty(Graphics g, (Font header, Font title, Font body, Font small, Font qty, Font station, Font strikeout) fonts, Brush brush, RectangleF bounds, float y, string name, string qty, Font nameFont, bool measureOnly)
    {
        // The quantity column is as wide as the measured label plus a 0.05 in gap. The name wraps
        // within the width that remains.
        var qtyWidth = g.MeasureString(qty, fonts.qty).Width + 0.05f;
        var nameWidth = bounds.Width - qtyWidth;
        // The row height comes only from the name block. The quantity is drawn at the top right on
        // one line, so a wrapped name sets how far y moves.
        var rowHeight = DrawText(g, name, nameFont, brush, bounds.X, y, nameWidth, measureOnly) - y;
        if (!measureOnly)
        {
            using var qtyFormat = new StringFormat(StringFormat.GenericTypographic) { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Near };
            g.DrawString(qty, fonts.qty, brush, new RectangleF(bounds.X + nameWidth, y, qtyWidth, 100f), qtyFormat);
        }
        return y + rowHeight;
    }

    private float DrawDivider(Graphics g, Font font, Brush brush, RectangleF bounds, float y, char c, bool measureOnly)
    {
        if (!measureOnly)
        {
            using (var pen = new Pen(Color.Black, 0.008f))
            {
                if (c == '.') pen.DashStyle = DashStyle.Dot;
                if (c == '-') pen.DashStyle = DashStyle.Dash;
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
        }
        // Every divider style advances y by the same 0.038 in, in both passes, so the measured
        // height does not depend on the style.
        return y + 0.03f + 0.008f;
    }
}
