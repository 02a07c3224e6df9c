/*
 * Compares two PDFs page by page by rendering each page to PNG and calling each pixel dark or
 * light by a weighted luminance. It then paints removals red, additions green and unchanged pixels
 * as a lightened grayscale. ComparePdfsAsync loads both documents through PdfRenderService and
 * walks up to the larger page count. For each page it hands both renders, or null where one
 * document is shorter, to BuildPixelDiffOverlay. That method decodes them to BGRA, pads both
 * buffers to a common size, and returns an encoded overlay PNG with its changed-pixel percentage.
 * Each overlay becomes a bannered page of a new report PDF, and the report path is returned with
 * the per-page summaries.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace VaultPDF.Services;

/// <summary>
/// ChangedPercent is on a 0 to 100 scale, rounded to two decimals.
/// </summary>
public sealed record DiffPageSummary(int PageNumber, double ChangedPercent, bool HasChanges, byte[] DiffOverlayPngBytes);
public sealed record VisualDiffResult(string DiffPdfPath, int TotalPagesCompared, int PagesWithChanges, List<DiffPageSummary> Pages);

public sealed class PdfVisualDiffService
{
    private readonly PdfRenderService _renderService;

    public PdfVisualDiffService(PdfRenderService renderService)
    {
        _renderService = renderService;
    }

    /// <summary>
    /// Renders both PDFs through WinRT at the requested resolution,
    /// calculates direct pixel removals vs pixel additions (Redline overlay),
    /// and generates a Diff Report PDF.
    /// </summary>
    public async Task<VisualDiffResult> ComparePdfsAsync(string originalPdfPath, string revisedPdfPath, string outputFolder, int dpi = 144, CancellationToken cancellationToken = default)
    {
        WindowsFontResolver.EnsureRegistered();
        Directory.CreateDirectory(outputFolder);

        var docOrig = await _renderService.LoadWinRtDocumentAsync(originalPdfPath);
        var docRev = await _renderService.LoadWinRtDocumentAsync(revisedPdfPath);

        // Pages past the end of the shorter document are still compared, against an all-white
        // side.
        int maxPages = (int)Math.Max(docOrig.PageCount, docRev.PageCount);
        var pageSummaries = new List<DiffPageSummary>();

        string diffOutputPath = Path.Combine(outputFolder, $"Visual_Redline_Diff_{DateTime.Now:yyyyMMdd_HHmmss}.pdf");
        using var diffDoc = new PdfSharp.Pdf.PdfDocument();
        diffDoc.Info.Title = $"Visual Redline Diff: {Path.GetFileName(originalPdfPath)} vs {Path.GetFileName(revisedPdfPath)}";
        diffDoc.Info.Creator = "VaultPDF Visual Diff";

        var smallFont = new XFont("Arial", 9, XFontStyleEx.Bold);

        for (int pageNum = 1; pageNum <= maxPages; pageNum++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A null render here reaches BuildPixelDiffOverlay as a missing bitmap, which
            // ExtractAlignedPixels turns into a blank white page.
            var origRender = pageNum <= docOrig.PageCount ? await _renderService.RenderPageFromDocumentAsync(docOrig, pageNum, dpi) : null;
            var revRender = pageNum <= docRev.PageCount ? await _renderService.RenderPageFromDocumentAsync(docRev, pageNum, dpi) : null;

            // Revised-page dimensions win over original ones, and the last fallback is 612 by 792
            // points, which is 8.5 by 11 inches at 72 points per inch.
            double pWidthPts = revRender?.PageWidthPoints ?? origRender?.PageWidthPoints ?? 612d;
            double pHeightPts = revRender?.PageHeightPoints ?? origRender?.PageHeightPoints ?? 792d;

            var (overlayBytes, changedPercent) = BuildPixelDiffOverlay(origRender?.PngBytes, revRender?.PngBytes);
            // The threshold is a percentage of pixels, not a fraction. At 144 dpi a 612 by 792
            // point page renders 1224 by 1584 = 1,938,816 pixels, so about 776 changed pixels are
            // needed. The test uses the unrounded value, while the summary stores the rounded one.
            bool hasChanges = changedPercent >= 0.04; // Minimum threshold to discount rendering anti-aliasing noise

            pageSummaries.Add(new DiffPageSummary(pageNum, Math.Round(changedPercent, 2), hasChanges, overlayBytes));

            // Embed the diff redline overlay as a page of the report PDF
            var diffPage = diffDoc.AddPage();
            // Sizing the page in points lets the overlay drawn below fill it whatever dpi was used
            // to render.
            diffPage.Width = XUnit.FromPoint(pWidthPts);
            diffPage.Height = XUnit.FromPoint(pHeightPts);
            using var gfx = XGraphics.FromPdfPage(diffPage);

            using var stream = new MemoryStream(overlayBytes, 0, overlayBytes.Length, writable: false, publiclyVisible: true);
            using var gfxImage = XImage.FromStream(stream);
            
            // Draw the diff overlay image covering the page
            gfx.DrawImage(gfxImage, 0, 0, pWidthPts, pHeightPts);

            // Draw summary title banner
            string bannerText = hasChanges ? $"PAGE {pageNum}: {changedPercent:F2}% CHANGED  (RED = Removed, GREEN = Added)" : $"PAGE {pageNum}: IDENTICAL (0.00% change)";
            // Slate for changed pages and dark green for identical ones, both slightly translucent
            // (alpha 225 and 215 of 255).
            var bannerBrush = hasChanges ? new XSolidBrush(XColor.FromArgb(225, 15, 23, 42)) : new XSolidBrush(XColor.FromArgb(215, 6, 78, 59));
            // The banner is inset 16 points on each side, 10 points from the top, and is 18 points
            // high.
            gfx.DrawRoundedRectangle(bannerBrush, new XRect(16, 10, pWidthPts - 32, 18), new XSize(3, 3));
            gfx.DrawString(bannerText, smallFont, XBrushes.White, new XRect(16, 10, pWidthPts - 32, 18), XStringFormats.Center);
        }

        // The report is written only after every page is built, so a cancellation inside the loop
        // throws before anything is saved.
        diffDoc.Save(diffOutputPath);

        return new VisualDiffResult(diffOutputPath, maxPages, pageSummaries.Count(s => s.HasChanges), pageSummaries);
    }

    /// <summary>
    /// Compares raw BGRA pixel arrays.
    /// Additions (pixels dark in new document but light in baseline) => highlighted green.
    /// Removals (pixels dark in baseline but light in new document) => highlighted red.
    /// </summary>
    private static (byte[] overlayPngBytes, double changedPercentage) BuildPixelDiffOverlay(byte[]? pngA, byte[]? pngB)
    {
        // Pixels with luminance below 215 of 255 count as ink.
        const double diffThresholdLuminance = 215.0;

        var bmpA = pngA != null ? DecodeBgra(pngA) : null;
        var bmpB = pngB != null ? DecodeBgra(pngB) : null;

        // Each dimension takes the larger of the two bitmaps. A missing bitmap counts as 1, so two
        // nulls give a single white pixel.
        int width = Math.Max(bmpA?.PixelWidth ?? 1, bmpB?.PixelWidth ?? 1);
        int height = Math.Max(bmpA?.PixelHeight ?? 1, bmpB?.PixelHeight ?? 1);
        int stride = width * 4;

        var pixelsA = ExtractAlignedPixels(bmpA, width, height);
        var pixelsB = ExtractAlignedPixels(bmpB, width, height);

        var overlayPixels = new byte[stride * height];
        long changedPixels = 0;
        long totalPixels = (long)width * height;

        for (int i = 0; i < overlayPixels.Length; i += 4)
        {
            // Integer form of 0.3R + 0.6G + 0.1B read in BGRA order, so index 2 is red. For
            // example, pure red gives 76 (dark) and white gives 255 (light).
            int lumA = (pixelsA[i + 2] * 3 + pixelsA[i + 1] * 6 + pixelsA[i + 0]) / 10;
            int lumB = (pixelsB[i + 2] * 3 + pixelsB[i + 1] * 6 + pixelsB[i + 0]) / 10;

            bool darkA = lumA < diffThresholdLuminance;
            bool darkB = lumB < diffThresholdLuminance;

            // Pixels dark on both sides or light on both sides fall through to the grayscale
            // branch.
            if (darkA && !darkB)
            {
                // Pixel Removed -> Brilliant Crimson Red
                overlayPixels[i + 0] = 68;  // B
                overlayPixels[i + 1] = 68;  // G
                overlayPixels[i + 2] = 239; // R
                overlayPixels[i + 3] = 255; // A
                changedPixels++;
            }
            else if (!darkA && darkB)
            {
                // Pixel Added -> Sleek Teal Green
                overlayPixels[i + 0] = 115; // B
                overlayPixels[i + 1] = 185; // G
                overlayPixels[i + 2] = 16;  // R
                overlayPixels[i + 3] = 255; // A
                changedPixels++;
            }
            else
            {
                // Unchanged structural parts -> Faint Grayscale background
                byte lum = (byte)Math.Clamp((lumB * 3 + 510) / 5, 110, 255);
                overlayPixels[i + 0] = lum;
                overlayPixels[i + 1] = lum;
                overlayPixels[i + 2] = lum;
                overlayPixels[i + 3] = 255;
            }
        }

        var overlayBitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, overlayPixels, stride);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(overlayBitmap));

        using var ms = new MemoryStream();
        encoder.Save(ms);
        // totalPixels is at least 1 here, because width and height never drop below 1.
        double changedPct = totalPixels > 0 ? (changedPixels * 100.0 / totalPixels) : 0.0;

        return (ms.ToArray(), changedPct);
    }

    private static BitmapSource DecodeBgra(byte[] pngBytes)
    {
        using var ms = new MemoryStream(pngBytes);
        // OnLoad reads all pixels at load time, so the frame stays usable after the using block
        // disposes the stream.
        BitmapSource frame = new PngBitmapDecoder(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        // Converting to Bgra32 keeps the four-bytes-per-pixel offsets used by the comparison loop
        // valid for every input format.
        return frame.Format == PixelFormats.Bgra32 ? frame : new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
    }

    private static byte[] ExtractAlignedPixels(BitmapSource? bmp, int targetW, int targetH)
    {
        int stride = targetW * 4;
        var pixels = new byte[stride * targetH];
        // Pre-filling with 255 makes every uncovered area opaque white, which the comparison
        // treats as light.
        Array.Fill(pixels, (byte)255);
        if (bmp == null) return pixels;

        // When sizes already match, pixels are copied straight into the target buffer.
        if (bmp.PixelWidth == targetW && bmp.PixelHeight == targetH)
        {
            bmp.CopyPixels(pixels, stride, 0);
            return pixels;
        }

        int copyW = Math.Min(bmp.PixelWidth, targetW);
        int copyH = Math.Min(bmp.PixelHeight, targetH);
        int srcStride = bmp.PixelWidth * 4;
        var srcPixels = new byte[srcStride * bmp.PixelHeight];
        bmp.CopyPixels(srcPixels, srcStride, 0);

        for (int y = 0; y < copyH; y++)
        {
            // Rows are copied top-left aligned without scaling. A 1224-wide source in a 1300-wide
            // target leaves 76 white columns on the right.
            Buffer.BlockCopy(srcPixels, y * srcStride, pixels, y * stride, copyW * 4);
        }

        return pixels;
    }
}
