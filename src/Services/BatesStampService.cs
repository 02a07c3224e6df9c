/*
 * Opens a PDF for modification, draws a formatted running number on every page except an
 * optionally skipped first page, and can add a second red label to those pages. It then saves the
 * result to the output path. StampDocument drives the page loop. DrawStampAtPosition measures each
 * string and boxes it. GetBoxOrigin turns a position choice into a top-left point. The returned
 * NextCounterNumber is the value the next document should start from, so numbering continues
 * across calls only if the caller passes it back in.
 */
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using VaultPDF.Models;

namespace VaultPDF.Services;

public sealed record BatesStampResult(string OutputPath, int PagesStamped, string FirstStamp, string LastStamp, int NextCounterNumber);

/// <summary>
/// Stamps a Bates number on each page (optionally skipping the first page), with an
/// optional confidentiality label, and advances the running counter.
/// </summary>
public sealed class BatesStampService
{
    public BatesStampResult StampDocument(string inputPdfPath, string outputPdfPath, BatesSettings settings,
        int currentCounter)
    {
        WindowsFontResolver.EnsureRegistered();
        using PdfDocument doc = PdfReader.Open(inputPdfPath, PdfDocumentOpenMode.Modify);

        var (r, g, b) = PdfRedactionService.ParseHexRgb(settings.TextColorHex);
        var textBrush = new XSolidBrush(XColor.FromArgb(255, r, g, b));
        var pillBrush = new XSolidBrush(XColor.FromArgb(235, 255, 255, 255));
        var pillBorder = new XPen(XColor.FromArgb(160, 203, 213, 225), 0.6);
        // Stamp size is clamped to 6–24 and the label size to one less, clamped to 6–18. For
        // example, FontSize 30 gives 24 and 18, and FontSize 5 gives 6 for both.
        var stampFont = new XFont(string.IsNullOrWhiteSpace(settings.FontFamily) ? "Courier New" : settings.FontFamily,
            Math.Clamp(settings.FontSize, 6, 24), XFontStyleEx.Bold);
        var labelFont = new XFont("Arial", Math.Clamp(settings.FontSize - 1, 6, 18), XFontStyleEx.Bold);

        int stampedPages = 0;
        string startNumber = string.Empty, endNumber = string.Empty;

        for (int pageIndex = 0; pageIndex < doc.PageCount; pageIndex++)
        {
            // A skipped first page consumes no counter value, so page two receives currentCounter
            // itself.
            if (settings.SkipFirstPage && pageIndex == 0) continue;

            PdfPage page = doc.Pages[pageIndex];
            string numberText = settings.FormatNumber(currentCounter);
            // Only the first stamped page sets startNumber. If no page is stamped, both numbers
            // stay empty and the counter is returned unchanged.
            if (string.IsNullOrEmpty(startNumber)) startNumber = numberText;
            endNumber = numberText;

            using XGraphics gfx = XGraphics.FromPdfPage(page);
            // All positions below are computed against the width and height returned by the
            // helper, not against the raw page size.
            var (width, height) = PdfPageCanvasHelper.BeginUprightVisibleCanvas(gfx, page);

            DrawStampAtPosition(gfx, width, height, numberText, stampFont, textBrush,
                settings.Position, settings.MarginPoints, settings.DrawWhiteBackgroundPill, pillBrush, pillBorder);

            if (settings.IncludeConfidentialityLabel && !string.IsNullOrWhiteSpace(settings.ConfidentialityLabel))
            {
                DrawStampAtPosition(gfx, width, height, settings.ConfidentialityLabel.Trim(), labelFont,
                    new XSolidBrush(XColor.FromArgb(220, 185, 28, 28)),
                    settings.ConfidentialityPosition, settings.MarginPoints, settings.DrawWhiteBackgroundPill, pillBrush, pillBorder);
            }

            // The counter advances once per stamped page. Starting at 100 on a three-page file
            // with the first page skipped gives stamps 100 and 101 and a next value of 102.
            currentCounter++;
            stampedPages++;
        }

        // Creates the output folder if it is missing before saving.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPdfPath))!);
        doc.Save(outputPdfPath);

        return new BatesStampResult(outputPdfPath, stampedPages, startNumber, endNumber, currentCounter);
    }

    /// <summary>
    /// Measures text first so the white pill always wraps it with comfortable padding.
    /// </summary>
    private static void DrawStampAtPosition(XGraphics gfx, double pageW, double pageH, string text,
        XFont font, XBrush textBrush, StampPosition position, double margin,
        bool drawPill, XBrush pillBrush, XPen pillBorder)
    {
        // The box is the measured text plus 6 points of padding on each side and 3 points above
        // and below. A 60×12 text gives a 72×18 box.
        XSize size = gfx.MeasureString(text, font);
        double padX = 6, padY = 3;
        double boxW = size.Width + padX * 2;
        double boxH = size.Height + padY * 2;

        XPoint origin = GetBoxOrigin(pageW, pageH, boxW, boxH, position, margin);
        var rect = new XRect(origin.X, origin.Y, boxW, boxH);

        if (drawPill)
            gfx.DrawRoundedRectangle(pillBorder, pillBrush, rect, new XSize(3, 3));

        // The text is centred in the same rectangle whether or not the pill is drawn, so turning
        // the pill off does not move the text.
        gfx.DrawString(text, font, textBrush, rect, XStringFormats.Center);
    }

    /// <summary>
    /// Top-left corner for a box of the given size at a page corner or edge centre, inset by the
    /// margin. Shared with <see cref="WatermarkStampService"/>.
    /// </summary>
    internal static XPoint GetBoxOrigin(double pageW, double pageH, double boxW, double boxH,
        StampPosition position, double margin)
    {
        double x, y;
        switch (position)
        {
            case StampPosition.BottomLeft:
            case StampPosition.TopLeft: x = margin; break;
            case StampPosition.BottomCenter:
            case StampPosition.TopCenter: x = (pageW - boxW) / 2; break;
            // Right-hand positions, and any value not listed above, land here. Math.Max keeps the
            // box at least one margin from the left edge even when it is wider than the page. With
            // pageW 612, margin 36 and boxW 80, x is 496. Centred boxes are not clamped.
            default: x = Math.Max(margin, pageW - margin - boxW); break;
        }
        switch (position)
        {
            case StampPosition.TopLeft:
            case StampPosition.TopCenter:
            case StampPosition.TopRight: y = margin; break;
            // Y grows downward, so top positions sit one margin below the top edge. With pageH
            // 792, margin 36 and boxH 18, a bottom box starts at y 738.
            default: y = Math.Max(margin, pageH - margin - boxH); break;
        }

        return new XPoint(x, y);
    }
}
