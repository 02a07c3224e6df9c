/*
 * Produces a redacted copy of a PDF: pages with enabled redactions, or every page when
 * FlattenAllPages is set, are rendered to PNG, filled with solid rectangles in the pixel data, and
 * redrawn as full-page images in a new document, while other pages are imported unchanged.
 * ApplyRedactionsAsync drives the page loop. It calls BurnRedactionBoxesIntoPng for the pixels,
 * then optionally DrawInvisibleOcrTextLayer and bar labels over the image. Redaction bounds are
 * treated as fractions of page width and height, scaled to pixels for burning and to points for
 * labels and OCR text. The WinRT document is loaded once, on the first page that needs rendering,
 * and reused afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using VaultPDF.Models;

namespace VaultPDF.Services;

/// <summary>
/// PagesProcessed counts every input page, PagesFlattened only rasterized pages, and
/// RedactionsApplied the enabled items burned on those pages.
/// </summary>
public sealed record RedactionExecutionResult(
    string OutputPath,
    int PagesProcessed,
    int PagesFlattened,
    int RedactionsApplied);

/// <summary>
/// Applies permanent redactions: rasterizes flagged pages (or all pages when
/// FlattenAllPages is on), stamps opaque boxes, optionally adds an invisible OCR
/// text layer over the image so the output PDF stays selectable/searchable.
/// </summary>
public sealed class PdfRedactionService
{
    /// <summary>
    /// The render service produces the page PNGs; the OCR service reads back the burned image when
    /// re-OCR is on.
    /// </summary>
    private readonly PdfRenderService _renderService;
    private readonly OfflineOcrService _ocrService;

    public PdfRedactionService(PdfRenderService renderService, OfflineOcrService ocrService)
    {
        _renderService = renderService;
        _ocrService = ocrService;
    }

    public async Task<RedactionExecutionResult> ApplyRedactionsAsync(
        string inputPdfPath,
        string outputPdfPath,
        IReadOnlyList<RedactionItem> allRedactions,
        RedactionSettings settings,
        CancellationToken cancellationToken = default)
    {
        // Register the font resolver before any PdfSharp Graphics call.
        WindowsFontResolver.EnsureRegistered();

        // Disabled items are dropped and the rest grouped by 1-based page number; pages absent
        // from this map keep their original content unless FlattenAllPages is set.
        var activeByPage = allRedactions
            .Where(r => r.IsEnabled)
            .GroupBy(r => r.PageNumber)
            .ToDictionary(g => g.Key, g => g.ToList());

        // A malformed colour setting falls back to black, so bars stay opaque.
        var fillRgb = ParseHexRgb(settings.FillColorHex);
        // Label contrast example: red (255,0,0) gives luminance 76.2, under 140, so white text;
        // yellow (255,255,0) gives 225.9, so black text.
        var labelBrush = IsDarkColor(fillRgb.R, fillRgb.G, fillRgb.B) ? XBrushes.White : XBrushes.Black;

        // Import mode is what allows the source pages to be added to outputDoc.
        using var importDoc = PdfReader.Open(inputPdfPath, PdfDocumentOpenMode.Import);
        using var outputDoc = new PdfDocument();

        // ScrubMetadata works by passing null instead of the source document.
        CopyOrScrubDocumentInfo(outputDoc, settings.ScrubMetadata ? null : importDoc, "VaultPDF Offline Redactor");

        // WinRT PdfDocument (one open for the whole run, not re-opened per page).
        Windows.Data.Pdf.PdfDocument? winRtDoc = null;

        int pagesFlattened = 0;
        int redactionsApplied = 0;

        for (int pageIndex = 0; pageIndex < importDoc.PageCount; pageIndex++)
        {
            // Cancellation is checked only between pages; a throw here means Save below never runs
            // and no output file is written.
            cancellationToken.ThrowIfCancellationRequested();
            // PdfSharp pages are 0-based, while redaction items and the renderer use 1-based page
            // numbers.
            int pageNum = pageIndex + 1;

            bool hasRedactions = activeByPage.TryGetValue(pageNum, out var pageRedactions) && pageRedactions.Count > 0;

            if (!hasRedactions && !settings.FlattenAllPages)
            {
                // The original page is imported as is, keeping its text and vector content.
                outputDoc.AddPage(importDoc.Pages[pageIndex]);
                continue;
            }

            // Rasterize only pages that actually need work.
            winRtDoc ??= await _renderService.LoadWinRtDocumentAsync(inputPdfPath);
            // The DPI is clamped to 120..300, so a setting of 72 renders at 120 and 600 renders at
            // 300.
            var rendered = await _renderService.RenderPageFromDocumentAsync(
                winRtDoc, pageNum, Math.Clamp(settings.FlattenDpi, 120, 300));

            byte[] pngBytes = rendered.PngBytes;

            // Under FlattenAllPages a page without redactions is still rasterized, losing its
            // selectable text unless re-OCR adds a layer back.
            if (hasRedactions && pageRedactions is not null)
            {
                pngBytes = BurnRedactionBoxesIntoPng(
                    rendered.PngBytes, pageRedactions, settings.KeepLast4Digits,
                    fillRgb.R, fillRgb.G, fillRgb.B);
                redactionsApplied += pageRedactions.Count;
            }

            // The output page takes the rendered size in points so the image drawn at 0,0 fills it
            // exactly.
            var outputPage = outputDoc.AddPage();
            outputPage.Width = XUnit.FromPoint(rendered.PageWidthPoints);
            outputPage.Height = XUnit.FromPoint(rendered.PageHeightPoints);

            using (var gfx = XGraphics.FromPdfPage(outputPage))
            using (var imgStream = new MemoryStream(pngBytes, 0, pngBytes.Length, writable: false, publiclyVisible: true))
            using (var xImg = XImage.FromStream(imgStream))
            {
                gfx.DrawImage(xImg, 0, 0, rendered.PageWidthPoints, rendered.PageHeightPoints);

                // OCR reads the burned PNG, so the redacted areas are solid fill and give back no
                // text from under the bars.
                if (settings.ReOcrAfterRedaction)
                {
                    var burnedOcr = await _ocrService.RecognizePngAsync(pngBytes, "en-US");
                    DrawInvisibleOcrTextLayer(gfx, burnedOcr, rendered.PageWidthPoints, rendered.PageHeightPoints);
                }

                if (settings.ShowLabel && hasRedactions && pageRedactions is not null)
                {
                    foreach (var item in pageRedactions)
                    {
                        // Label precedence: per-item override, then the reason code when
                        // StampReasonCodeOnBar is set, then LabelText, optionally with the
                        // category.
                        string labelText = !string.IsNullOrWhiteSpace(item.LabelOverride)
                            ? item.LabelOverride!
                            : (settings.StampReasonCodeOnBar && !string.IsNullOrWhiteSpace(item.ReasonCode)
                                ? item.ReasonCode!
                                : (settings.ShowCategoryInLabel
                                    ? $"{settings.LabelText} ({item.CategoryDisplay})"
                                    : settings.LabelText));

                        if (string.IsNullOrWhiteSpace(labelText)) continue;

                        // These are the same effective bounds that were burned, so the label
                        // centres on its bar.
                        var b = item.GetEffectiveBounds(settings.KeepLast4Digits);
                        double px = b.X * rendered.PageWidthPoints;
                        double py = b.Y * rendered.PageHeightPoints;
                        double pw = b.Width * rendered.PageWidthPoints;
                        double ph = b.Height * rendered.PageHeightPoints;

                        // Bars narrower than 18 pt or shorter than 6 pt get no label.
                        if (pw < 18 || ph < 6) continue;

                        // The font is 58% of bar height, clamped to 4.5..9 pt: a 10 pt bar gives
                        // 5.8 pt and a 20 pt bar gives 9 pt.
                        double fontSize = Math.Clamp(ph * 0.58, 4.5, 9);
                        var font = new XFont("Arial", fontSize, XFontStyleEx.Bold);
                        // An overlong label falls back to plain LabelText; if even that is too
                        // wide, the bar stays unlabelled.
                        if (gfx.MeasureString(labelText, font).Width > pw - 3)
                        {
                            labelText = settings.LabelText;
                            if (gfx.MeasureString(labelText, font).Width > pw - 2) continue;
                        }

                        var textRect = new XRect(px, py, pw, ph);
                        gfx.DrawString(labelText, font, labelBrush, textRect, XStringFormats.Center);
                    }
                }
            }

            // Counts every rasterized page, including flattened pages without redactions.
            pagesFlattened++;
        }

        // GetFullPath gives a bare file name a parent directory, which is created if missing.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPdfPath))!);
        outputDoc.Save(outputPdfPath);

        return new RedactionExecutionResult(outputPdfPath, importDoc.PageCount, pagesFlattened, redactionsApplied);
    }

    /// <summary>
    /// Decodes the PNG, overwrites each redaction rectangle's pixels with the opaque fill colour,
    /// and re-encodes it, so the covered content no longer exists in the image.
    /// </summary>
    private static byte[] BurnRedactionBoxesIntoPng(
        byte[] sourcePngBytes,
        IReadOnlyList<RedactionItem> redactions,
        bool keepLast4,
        byte r, byte g, byte b)
    {
        using var ms = new MemoryStream(sourcePngBytes);
        // OnLoad caches the pixels, so the frame stays usable after the stream is disposed.
        var decoder = new PngBitmapDecoder(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        BitmapSource frame = decoder.Frames[0];

        // Ensure BGRA32 access pattern so we can draw boxes deterministically.
        if (frame.Format != System.Windows.Media.PixelFormats.Bgra32)
        {
            frame = new FormatConvertedBitmap(frame, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        }

        int width = frame.PixelWidth;
        int height = frame.PixelHeight;
        // BGRA32 is 4 bytes per pixel, and rows are packed with no padding.
        int stride = width * 4;
        byte[] pixels = new byte[stride * height];
        frame.CopyPixels(pixels, stride, 0);

        foreach (var redaction in redactions)
        {
            var bounds = redaction.GetEffectiveBounds(keepLast4);

            // Example: with width 1000, X 0.1234 and Right 0.2 give x0 123 and x1 200; the lower
            // clamp on x1 and y1 makes even zero-size bounds cover one pixel.
            int x0 = Math.Clamp((int)Math.Floor(bounds.X * width), 0, width - 1);
            int y0 = Math.Clamp((int)Math.Floor(bounds.Y * height), 0, height - 1);
            int x1 = Math.Clamp((int)Math.Ceiling(bounds.Right * width), x0 + 1, width);
            int y1 = Math.Clamp((int)Math.Ceiling(bounds.Bottom * height), y0 + 1, height);

            for (int y = y0; y < y1; y++)
            {
                int row = y * stride;
                for (int x = x0; x < x1; x++)
                {
                    int i = row + x * 4;
                    // Channel order follows BGRA32.
                    pixels[i] = b;       // B
                    pixels[i + 1] = g;   // G
                    pixels[i + 2] = r;   // R
                    pixels[i + 3] = 255; // A
                }
            }
        }

        // The 96 DPI tag does not affect placement, because DrawImage stretches the image to the
        // page size in points.
        var updated = BitmapSource.Create(width, height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, pixels, stride);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(updated));

        using var output = new MemoryStream();
        encoder.Save(output);
        return output.ToArray();
    }

    /// <summary>
    /// Copies Title, Author, Subject and Keywords from <paramref name="keepFrom"/>; when it is
    /// null they are blanked and Creator is set to <paramref name="scrubCreator"/>.
    /// </summary>
    internal static void CopyOrScrubDocumentInfo(PdfDocument target, PdfDocument? keepFrom, string scrubCreator)
    {
        // When metadata is kept, Creator is left at whatever the target already has.
        if (keepFrom is not null)
        {
            target.Info.Title = keepFrom.Info.Title;
            target.Info.Author = keepFrom.Info.Author;
            target.Info.Subject = keepFrom.Info.Subject;
            target.Info.Keywords = keepFrom.Info.Keywords;
        }
        else
        {
            target.Info.Title = string.Empty;
            target.Info.Author = string.Empty;
            target.Info.Subject = string.Empty;
            target.Info.Keywords = string.Empty;
            target.Info.Creator = scrubCreator;
        }
    }

    /// <summary>
    /// Writes each OCR word as near-transparent text over the page image, so the page can be
    /// selected and searched.
    /// </summary>
    internal static void DrawInvisibleOcrTextLayer(XGraphics gfx, OcrPageResult ocrResult, double pageWidthPt, double pageHeightPt)
    {
        if (ocrResult.Words.Count == 0) return;

        // With alpha at 1 of 255, the text is written into the page but is practically invisible
        // over the image.
        var invisibleBrush = new XSolidBrush(XColor.FromArgb(1, 0, 0, 0));

        foreach (var word in ocrResult.Words)
        {
            if (string.IsNullOrWhiteSpace(word.Text)) continue;

            double x = word.Bounds.X * pageWidthPt;
            double y = word.Bounds.Y * pageHeightPt;
            // Example: a word at Y 0.1 with height 0.02 on a 792 pt page gives h 15.84, font 13.46
            // pt and baseline 92.66, since DrawString positions at the baseline.
            double h = Math.Max(4d, word.Bounds.Height * pageHeightPt);
            double size = Math.Clamp(h * 0.85, 4, 36);

            var font = new XFont("Arial", size, XFontStyleEx.Regular);
            gfx.DrawString(word.Text, font, invisibleBrush, new XPoint(x, y + (h * 0.85)));
        }
    }

    public static (byte R, byte G, byte B) ParseHexRgb(string hex)
    {
        // An empty or blank value means black.
        if (string.IsNullOrWhiteSpace(hex)) return (0, 0, 0);
        // Only six hex digits are accepted, with or without a leading #; "#FFF" or any other form
        // falls back to black.
        var h = hex.Trim().TrimStart('#');
        if (h.Length == 6
            && byte.TryParse(h[..2], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var r)
            && byte.TryParse(h.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var g)
            && byte.TryParse(h.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var b))
        {
            return (r, g, b);
        }
        return (0, 0, 0);
    }

    private static bool IsDarkColor(byte r, byte g, byte b)
    {
        // Weighted luminance runs from 0 for black to 255 for white; 140 is the cut-off for
        // switching to white label text.
        double luminance = (0.299 * r) + (0.587 * g) + (0.114 * b);
        return luminance < 140;
    }
}
