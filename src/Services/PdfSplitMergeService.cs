/*
 * Splits, extracts and merges PDF pages with PdfSharp by importing pages from a source document
 * into new documents, each of which is saved as its own file. Batch-scan splitting decides
 * separator pages first, using PdfPig text, a low-DPI render checked for blankness, and OCR when
 * text is sparse. It then groups the remaining pages and exports each group. A one-page separator
 * sheet can be generated, and range expressions are parsed into 1-based page groups that split and
 * extraction share.
 */
using System.Windows.Media.Imaging;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using UglyToad.PdfPig.Content;
using VaultPDF.Models;
using WindowsMedia = System.Windows.Media;

namespace VaultPDF.Services;

/// <summary>
/// SeparatorPagesDetected is only set by the blank/separator split; other methods leave it at 0.
/// </summary>
public sealed record SplitMergeResult(
    List<string> OutputPaths,
    int TotalPagesWritten,
    int SeparatorPagesDetected = 0);

/// <summary>
/// Deterministic PDF splitting, range extraction, and merging.
/// All output is written to locally accessible paths on the user's own device.
/// </summary>
public sealed class PdfSplitMergeService
{
    /// <summary>
    /// Splits a PDF according to the supplied settings:
    ///   • EveryNPages — chunks of N pages each
    ///   • CustomRanges — each range becomes its own output file
    ///   • ExtractPages — selected pages merged into one output file
    /// Returns the list of written file paths and the total number of pages written.
    /// </summary>
    public SplitMergeResult SplitDocument(string inputPdfPath, string outputFolder, SplitSettings settings)
    {
        Directory.CreateDirectory(outputFolder);
        string baseName = Path.GetFileNameWithoutExtension(inputPdfPath);

        using var source = PdfReader.Open(inputPdfPath, PdfDocumentOpenMode.Import);
        int totalPages = source.PageCount;
        var outputPaths = new List<string>();
        int pagesWritten = 0;

        switch (settings.Mode)
        {
            case SplitMode.EveryNPages:
                {
                    // A zero or negative N is raised to 1, so every page becomes its own file
                    // instead of the loop never advancing.
                    int chunkSize = Math.Max(1, settings.EveryNPages);
                    int part = 1;
                    for (int start = 0; start < totalPages; start += chunkSize)
                    {
                        // The last chunk may be short: with 10 pages and N=4 the chunks cover
                        // pages 1-4, 5-8 and 9-10, named "_part01_p1-4", "_part02_p5-8" and
                        // "_part03_p9-10".
                        int end = Math.Min(totalPages, start + chunkSize);
                        using var chunk = new PdfDocument();
                        for (int p = start; p < end; p++)
                        {
                            chunk.AddPage(source.Pages[p]);
                            pagesWritten++;
                        }
                        string outPath = Path.Combine(outputFolder, $"{baseName}_part{part:D2}_p{start + 1}-{end}.pdf");
                        chunk.Save(outPath);
                        outputPaths.Add(outPath);
                        part++;
                    }
                    break;
                }

            case SplitMode.CustomRanges:
                {
                    // Groups hold 1-based page numbers already clamped to the document, which is
                    // why pages are read at index p - 1 below.
                    var groups = ParseRangeGroups(settings.RangesExpression, totalPages);
                    int idx = 1;
                    foreach (var group in groups)
                    {
                        if (group.Count == 0) continue;
                        using var chunk = new PdfDocument();
                        foreach (int p in group)
                        {
                            chunk.AddPage(source.Pages[p - 1]);
                            pagesWritten++;
                        }
                        // The label uses the group's first and last entries, so a descending range
                        // such as "5-3" is labelled "p5-3".
                        string label = group.Count == 1
                            ? $"p{group[0]}"
                            : $"p{group.First()}-{group.Last()}";
                        string outPath = Path.Combine(outputFolder, $"{baseName}_split{idx:D2}_{label}.pdf");
                        chunk.Save(outPath);
                        outputPaths.Add(outPath);
                        idx++;
                    }
                    break;
                }

            case SplitMode.ExtractPages:
                {
                    // Overlapping or repeated pages are collapsed and sorted, so "5,2-3,3" yields
                    // one file with pages 2, 3, 5 in document order.
                    var pages = ParseRangeGroups(settings.ExtractPagesExpression, totalPages)
                        .SelectMany(g => g)
                        .Distinct()
                        .OrderBy(p => p)
                        .ToList();

                    // When nothing valid was selected, no file is written and the result has an
                    // empty path list with zero pages.
                    if (pages.Count > 0)
                    {
                        using var chunk = new PdfDocument();
                        foreach (int p in pages)
                        {
                            chunk.AddPage(source.Pages[p - 1]);
                            pagesWritten++;
                        }
                        string outPath = Path.Combine(outputFolder, baseName + "_extracted.pdf");
                        chunk.Save(outPath);
                        outputPaths.Add(outPath);
                    }
                    break;
                }
        }

        return new SplitMergeResult(outputPaths, pagesWritten);
    }

    /// <summary>
    /// Splits a batch-scanned PDF by detecting blank pages OR printable text separator sheets.
    /// Pages identified as separators are discarded, and other groups are exported to new files.
    /// </summary>
    public async Task<SplitMergeResult> SplitByBlankOrSeparatorAsync(string inputPdfPath, string outputFolder,
        SplitSettings settings, PdfRenderService renderService, OfflineOcrService ocrService,
        CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(outputFolder);
        string baseName = Path.GetFileNameWithoutExtension(inputPdfPath);

        // Keywords shorter than three characters are dropped after trimming, so "a, OK; SPLIT"
        // keeps only "SPLIT"; if none remain, only the blank-page test can mark separators.
        var keywords = (settings.SeparatorKeywords ?? string.Empty)
            .Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(k => k.Length >= 3)
            .ToList();

        // The setting is a percentage clamped to 0.05–5.0 and then turned into a fraction, so 0.5
        // becomes 0.005, meaning at most 0.5% of sampled pixels may be dark for a page to count as
        // blank.
        double blankThreshold = Math.Clamp(settings.BlankPageThresholdPercent, 0.05, 5.0) / 100.0;
        var separatorPages = new HashSet<int>();

        int totalPages;
        using (var pigDoc = UglyToad.PdfPig.PdfDocument.Open(inputPdfPath))
        {
            totalPages = pigDoc.NumberOfPages;
            // The WinRT document is loaded once and reused for every page render below instead of
            // reopening the file per page.
            var winRtDoc = await renderService.LoadWinRtDocumentAsync(inputPdfPath);

            for (int pageNum = 1; pageNum <= totalPages; pageNum++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // 1. PdfPig text check (FAST: digital text separator layers)
                string digitalText = pigDoc.GetPage(pageNum).Text ?? string.Empty;
                // A keyword match in the embedded text marks the page immediately and skips both
                // rendering steps.
                if (keywords.Any(k => digitalText.Contains(k, StringComparison.OrdinalIgnoreCase)))
                {
                    separatorPages.Add(pageNum);
                    continue;
                }

                // 2. Low resolution render for blank page check (FAST: 72 DPI)
                var lowRenderPage = await renderService.RenderPageFromDocumentAsync(winRtDoc, pageNum, 72);
                double nonWhiteRatio = ComputeNonWhitePixelRatio(lowRenderPage.PngBytes);

                // Pages with no sampled pixels also land here, because the ratio is then 0.0.
                if (nonWhiteRatio <= blankThreshold)
                {
                    separatorPages.Add(pageNum);
                    continue;
                }

                // 3. If PdfPig text is sparse, perform full OCR check on high DPI
                if (digitalText.Trim().Length < 5 && keywords.Count > 0)
                {
                    var highRenderPage = await renderService.RenderPageFromDocumentAsync(winRtDoc, pageNum, 150);
                    var ocrRes = await ocrService.RecognizePngAsync(highRenderPage.PngBytes, "en-US");
                    if (keywords.Any(k => ocrRes.FullText.Contains(k, StringComparison.OrdinalIgnoreCase)))
                    {
                        separatorPages.Add(pageNum);
                    }
                }
            }
        }

        // Group non-separator pages into contiguous blocks
        var groups = new List<List<int>>();
        List<int> current = new List<int>();

        for (int pageNum = 1; pageNum <= totalPages; pageNum++)
        {
            // A separator closes the current group. When separators are kept, the separator page
            // starts the next group: with 6 pages and a separator on page 3 the groups are
            // [1,2],[3,4,5,6], or [1,2],[4,5,6] when discarding.
            if (separatorPages.Contains(pageNum))
            {
                if (current.Count > 0)
                {
                    groups.Add(current);
                    current = new List<int>();
                }
                // With separators kept, two consecutive separators produce a group containing only
                // the first of them.
                if (!settings.DiscardSeparatorPages)
                {
                    current.Add(pageNum);
                }
            }
            else
            {
                current.Add(pageNum);
            }
        }
        if (current.Count > 0) groups.Add(current);

        // PdfSharp reopens the file in Import mode for page copying; the PdfPig document used for
        // detection is already closed at this point.
        using var sourceDoc = PdfReader.Open(inputPdfPath, PdfDocumentOpenMode.Import);
        var outputPaths = new List<string>();
        int totalWritten = 0;

        for (int g = 0; g < groups.Count; g++)
        {
            var group = groups[g];
            using var chunk = new PdfDocument();
            foreach (int p in group)
            {
                chunk.AddPage(sourceDoc.Pages[p - 1]);
                totalWritten++;
            }

            // File names carry the group's first and last page, e.g. "_doc02_p4-6".
            string outPath = Path.Combine(outputFolder, $"{baseName}_doc{g + 1:D2}_p{group.First()}-{group.Last()}.pdf");
            chunk.Save(outPath);
            outputPaths.Add(outPath);
        }

        return new SplitMergeResult(outputPaths, totalWritten, SeparatorPagesDetected: separatorPages.Count);
    }

    /// <summary>
    /// Generates a standard high-contrast printable separator sheet PDF containing barcode-style block art
    /// and the caption "---SPLIT---" at the center.
    /// </summary>
    public string GeneratePrintableSeparatorSheetPdf(string outputPath)
    {
        // The font resolver is registered before any XFont is created below, since the fonts are
        // resolved by family name.
        WindowsFontResolver.EnsureRegistered();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);

        using var doc = new PdfSharp.Pdf.PdfDocument();
        var page = doc.AddPage();

        using var gfx = PdfSharp.Drawing.XGraphics.FromPdfPage(page);

        double width = page.Width.Point;
        double height = page.Height.Point;

        // 1. Top barcode block art
        gfx.DrawRectangle(PdfSharp.Drawing.XBrushes.Black, 48, 120, width - 96, 18);
        gfx.DrawRectangle(PdfSharp.Drawing.XBrushes.Black, 48, 146, width - 96, 6);

        // Headers and captions fonts
        var fontHeadline = new PdfSharp.Drawing.XFont("Arial", 24, PdfSharp.Drawing.XFontStyleEx.Bold);
        var fontSplit = new PdfSharp.Drawing.XFont("Courier New", 16, PdfSharp.Drawing.XFontStyleEx.Bold);
        var fontSmall = new PdfSharp.Drawing.XFont("Arial", 11, PdfSharp.Drawing.XFontStyleEx.Regular);

        // 2. Center Headline & Split Caption
        gfx.DrawString("VAULTPDF BATCH SEPARATOR", fontHeadline, PdfSharp.Drawing.XBrushes.Black,
            new PdfSharp.Drawing.XRect(0, 210, width, 40), PdfSharp.Drawing.XStringFormats.Center);

        gfx.DrawString("---SPLIT---", fontSplit, PdfSharp.Drawing.XBrushes.Black,
            new PdfSharp.Drawing.XRect(0, 255, width, 30), PdfSharp.Drawing.XStringFormats.Center);

        // 3. Multi-width visual barcode lines to act as optical anchor bars
        double barX = 120;
        // Twenty-two bars, each advanced by its width plus a 7-point gap, so the bar row runs from
        // x=120 to about x=407.
        int[] barWidths = { 6, 3, 10, 4, 8, 3, 12, 5, 6, 4, 10, 3, 8, 6, 4, 10, 3, 8, 5, 12, 4, 6 };
        foreach (var w in barWidths)
        {
            gfx.DrawRectangle(PdfSharp.Drawing.XBrushes.Black, barX, 315, w, 75);
            barX += w + 7;
        }

        // 4. Captions
        gfx.DrawString("Place this sheet between client documents when batch scanning.", fontSmall, PdfSharp.Drawing.XBrushes.Gray,
            new PdfSharp.Drawing.XRect(0, 420, width, 24), PdfSharp.Drawing.XStringFormats.Center);

        gfx.DrawString("VaultPDF will automatically split and discard this separator page.", fontSmall, PdfSharp.Drawing.XBrushes.Gray,
            new PdfSharp.Drawing.XRect(0, 444, width, 24), PdfSharp.Drawing.XStringFormats.Center);

        // 5. Lower barcode block art
        gfx.DrawRectangle(PdfSharp.Drawing.XBrushes.Black, 48, height - 160, width - 96, 6);
        gfx.DrawRectangle(PdfSharp.Drawing.XBrushes.Black, 48, height - 146, width - 96, 18);

        doc.Save(outputPath);
        return outputPath;
    }

    /// <summary>
    /// Decodes a PNG image and computes a ratio of non-white pixels, sampling the page body inside its edge margins.
    /// Returns a value between 0.0 and 1.0.
    /// </summary>
    private static double ComputeNonWhitePixelRatio(byte[] pngBytes)
    {
        using var stream = new MemoryStream(pngBytes);
        // OnLoad caching decodes the image fully while the stream is still open, before the using
        // block disposes it.
        var decoder = new PngBitmapDecoder(stream, WindowsMedia.Imaging.BitmapCreateOptions.PreservePixelFormat, WindowsMedia.Imaging.BitmapCacheOption.OnLoad);
        BitmapSource source = decoder.Frames[0];
        // The scan below assumes four bytes per pixel in B,G,R,A order, so any other decoded
        // format is converted first.
        if (source.Format != System.Windows.Media.PixelFormats.Bgra32)
        {
            source = new FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        }

        int width = source.PixelWidth;
        int height = source.PixelHeight;
        // With Bgra32 each row is exactly width*4 bytes, so this stride matches the buffer layout
        // used for indexing.
        int stride = width * 4;
        byte[] pixels = new byte[stride * height];
        source.CopyPixels(pixels, stride, 0);

        // Sample page body, ignoring a 4% margin on every edge to prevent reading
        // faint scanner marks or edges as false ink.
        int xMin = (int)(width * 0.04);
        int xMax = (int)(width * 0.96);
        int yMin = (int)(height * 0.04);
        int yMax = (int)(height * 0.96);

        long nonWhite = 0;
        long total = 0;

        // Only every second row and column are read, about a quarter of the pixels, which is
        // enough for a ratio.
        for (int y = yMin; y < yMax; y += 2)
        {
            int rowOffset = y * stride;
            for (int x = xMin; x < xMax; x += 2)
            {
                int pIdx = rowOffset + (x * 4);
                byte b = pixels[pIdx];   // Blue
                byte g = pixels[pIdx + 1]; // Green
                byte r = pixels[pIdx + 2]; // Red

                // Strict threshold: classify only meaningful markings/ink blocks as non-white
                if (r < 238 || g < 238 || b < 238)
                {
                    nonWhite++;
                }
                total++;
            }
        }

        // An image too small to leave any sampled pixel inside the margins reports 0.0.
        return total > 0 ? (double)nonWhite / total : 0.0;
    }

    /// <summary>
    /// Merges multiple PDF files into one in the order given.
    /// </summary>
    public SplitMergeResult MergeDocuments(IReadOnlyList<string> inputPdfPaths, string outputFolder, string outputFileName)
    {
        Directory.CreateDirectory(outputFolder);

        // A blank name falls back to "Merged_Document.pdf", and a missing ".pdf" extension is
        // appended.
        string safeFileName = string.IsNullOrWhiteSpace(outputFileName) ? "Merged_Document.pdf" : outputFileName.Trim();
        if (!safeFileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) safeFileName += ".pdf";

        string outputPath = Path.Combine(outputFolder, safeFileName);
        int totalPages = 0;

        using var target = new PdfDocument();
        foreach (string inputPath in inputPdfPaths)
        {
            // Each source is opened in Import mode and disposed after its pages are appended, so
            // only one input is open at a time besides the target.
            using var source = PdfReader.Open(inputPath, PdfDocumentOpenMode.Import);
            for (int i = 0; i < source.PageCount; i++)
            {
                target.AddPage(source.Pages[i]);
                totalPages++;
            }
        }

        target.Save(outputPath);
        return new SplitMergeResult([outputPath], totalPages);
    }

    /// <summary>
    /// Parses a range expression such as "1-5,8;10-12" into a list of page-number groups,
    /// each group representing a logical include set.
    /// Pages are 1-based and clamped to [1, totalPages].
    /// Supports "end" as a keyword for the last page.
    /// </summary>
    public static List<List<int>> ParseRangeGroups(string expression, int totalPages)
    {
        var groups = new List<List<int>>();
        // An empty expression or a document without pages gives no groups, which makes the split
        // and extract modes write nothing.
        if (string.IsNullOrWhiteSpace(expression) || totalPages <= 0) return groups;

        foreach (var segment in expression.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var group = new List<int>();
            if (segment.Contains('-'))
            {
                // Only the first '-' splits the segment, so "-3" gives an empty start that falls
                // back to page 1, and "7-" or "7-end" runs to the last page.
                var bounds = segment.Split('-', 2, StringSplitOptions.TrimEntries);
                int from = int.TryParse(bounds[0], out int f) ? f : 1;
                int to   = bounds[1].Equals("end", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(bounds[1])
                           ? totalPages
                           : int.TryParse(bounds[1], out int t) ? t : totalPages;
                // Range bounds are clamped rather than rejected: with 12 pages, "10-15" becomes
                // 10–12 and "0-2" becomes 1–2.
                from = Math.Clamp(from, 1, totalPages);
                to   = Math.Clamp(to,   1, totalPages);
                if (from <= to)
                {
                    for (int p = from; p <= to; p++) group.Add(p);
                }
                else
                {
                    // A reversed range keeps its order, so "5-3" yields pages 5, 4, 3.
                    for (int p = from; p >= to; p--) group.Add(p);
                }
            }
            else if (int.TryParse(segment, out int single) && single >= 1 && single <= totalPages)
            {
                group.Add(single);
            }
            // Empty groups are never added, so "1-5,8;10-end" on 12 pages gives [1..5], [8],
            // [10,11,12].
            if (group.Count > 0) groups.Add(group);
        }
        return groups;
    }
}
