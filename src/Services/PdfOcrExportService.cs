/*
 * Builds OCR output for a whole PDF, one page at a time. A page with at least eight existing words
 * can be skipped: it is copied unchanged and its text is used as-is. Every other page is rendered,
 * recognized and, when a searchable PDF is requested, rebuilt as a full-page image with an
 * invisible text layer. PdfPig supplies word counts and page text, PdfSharp supplies pages to
 * copy, and a single WinRT document is loaded once and reused for every render. All page text goes
 * into one builder, which feeds both the optional text file and the returned preview.
 */
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using VaultPDF.Models;
using PdfPigDocument = UglyToad.PdfPig.PdfDocument;

namespace VaultPDF.Services;

/// <summary>
/// Either path is null when its setting is off. PagesOcrd counts only pages that went through
/// recognition, never skipped pages.
/// </summary>
public sealed record OcrExportResult(
    string SearchablePdfPath,
    string TextFilePath,
    int PagesOcrd,
    int TotalWordsRecognized,
    string ExtractedTextPreview);

/// <summary>
/// Runs offline OCR across an entire PDF: renders each page, recognizes its
/// text, optionally embeds an invisible searchable text layer into the output
/// PDF (<see cref="PdfRedactionService.DrawInvisibleOcrTextLayer"/>), and
/// optionally exports the full recognized text as a sidecar file.
/// Cancellable between pages.
/// </summary>
public sealed class PdfOcrExportService
{
    private readonly PdfRenderService _renderService;
    private readonly OfflineOcrService _ocrService;

    public PdfOcrExportService(PdfRenderService renderService, OfflineOcrService ocrService)
    {
        _renderService = renderService;
        _ocrService = ocrService;
    }

    public async System.Threading.Tasks.Task<OcrExportResult> RunOcrAsync(
        string inputPdfPath,
        string outputFolder,
        OcrSettings settings,
        System.Threading.CancellationToken cancellationToken = default)
    {
        WindowsFontResolver.EnsureRegistered();
        System.IO.Directory.CreateDirectory(outputFolder);

        string baseName = System.IO.Path.GetFileNameWithoutExtension(inputPdfPath);
        // When this is null, no pages are added to outputDoc and it is never saved.
        string? outPdfPath = settings.CreateSearchablePdf
            ? System.IO.Path.Combine(outputFolder, baseName + "_OCR.pdf")
            : null;
        string? outTxtPath = settings.ExportTextSidecar
            ? System.IO.Path.Combine(outputFolder, baseName + "_OCR.txt")
            : null;

        var fullTextBuilder = new StringBuilder();
        int pagesOcrd = 0;
        int totalWords = 0;

        // Three separate readers of the same input stay open for the whole loop and are disposed
        // only after the output has been saved.
        using var inputDoc = PdfPigDocument.Open(inputPdfPath);
        using var sharpImport = PdfReader.Open(inputPdfPath, PdfDocumentOpenMode.Import);
        using var outputDoc = new PdfDocument();

        var winRtDoc = await _renderService.LoadWinRtDocumentAsync(inputPdfPath);

        for (int i = 0; i < sharpImport.PageCount; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            int pageNum = i + 1;
            var pigPage = inputDoc.GetPage(pageNum);
            // Eight words is the cutoff, so a page whose only text is, say, a stray page number
            // still counts as having no text layer and gets OCR.
            bool hasExistingText = pigPage.GetWords().Count() >= 8;

            if (settings.SkipPagesWithExistingText && hasExistingText)
            {
                if (settings.CreateSearchablePdf)
                {
                    // Reuse the original page object; PdfSharp's re-serializer
                    // is faithful enough for pages we're not modifying.
                    outputDoc.AddPage(sharpImport.Pages[i]);
                }
                fullTextBuilder.AppendLine($"=== Page {pageNum} (Existing Text Layer) ===");
                fullTextBuilder.AppendLine(pigPage.Text);
                fullTextBuilder.AppendLine();
                continue;
            }

            // The requested DPI is clamped, so a setting of 600 renders at 300 and one of 96
            // renders at 150.
            var rendered = await _renderService.RenderPageFromDocumentAsync(winRtDoc, pageNum, Math.Clamp(settings.RenderDpi, 150, 300));
            var ocr = await _ocrService.RecognizePngAsync(rendered.PngBytes, settings.LanguageTag);

            pagesOcrd++;
            totalWords += ocr.Words.Count;
            fullTextBuilder.AppendLine($"=== Page {pageNum} (Offline OCR - {ocr.LanguageUsed}) ===");
            fullTextBuilder.AppendLine(ocr.FullText);
            fullTextBuilder.AppendLine();

            if (settings.CreateSearchablePdf)
            {
                // The replacement page takes the rendered page's size in points, and the bitmap is
                // stretched to fill it. The invisible text layer is then drawn over the image, so
                // the page looks like the render but its text can be selected.
                var newPage = outputDoc.AddPage();
                newPage.Width = XUnit.FromPoint(rendered.PageWidthPoints);
                newPage.Height = XUnit.FromPoint(rendered.PageHeightPoints);

                using var gfx = XGraphics.FromPdfPage(newPage);
                using var ms = new MemoryStream(rendered.PngBytes, 0, rendered.PngBytes.Length, writable: false, publiclyVisible: true);
                using var xImg = XImage.FromStream(ms);
                gfx.DrawImage(xImg, 0, 0, rendered.PageWidthPoints, rendered.PageHeightPoints);
                PdfRedactionService.DrawInvisibleOcrTextLayer(gfx, ocr, rendered.PageWidthPoints, rendered.PageHeightPoints);
            }
        }

        if (outPdfPath is not null)
        {
            outputDoc.Save(outPdfPath);
        }

        string allText = fullTextBuilder.ToString();
        if (outTxtPath is not null)
        {
            await System.IO.File.WriteAllTextAsync(outTxtPath, allText, Encoding.UTF8, cancellationToken);
        }

        // For example, 4000 characters of text yield the first 1500 followed by the truncation
        // marker.
        string preview = allText.Length > 1500 ? allText[..1500] + "\n... [truncated]" : allText;
        return new OcrExportResult(outPdfPath, outTxtPath, pagesOcrd, totalWords, preview);
    }
}
