using System.Windows.Media.Imaging;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using VaultPDF.Models;

namespace VaultPDF.Services;

public sealed record SanitizeCompressResult(string OutputPath, long OriginalBytes, long FinalBytes, int DpiUsed);

/// <summary>
/// Rebuilds a PDF from JPEG page images only, so annotations, forms, attachments and scripts
/// cannot survive, and steps the DPI down until an optional size target is met.
/// </summary>
public sealed class PdfSanitizeCompressService
{
    private const int MinimumDpi = 72;

    private readonly PdfRenderService _renderService;
    private readonly OfflineOcrService _ocrService;

    public PdfSanitizeCompressService(PdfRenderService renderService, OfflineOcrService ocrService)
    {
        _renderService = renderService;
        _ocrService = ocrService;
    }

    public async Task<SanitizeCompressResult> SanitizeAndCompressAsync(
        string inputPdfPath,
        string outputPdfPath,
        SanitizeCompressSettings settings,
        CancellationToken cancellationToken = default)
    {
        // Register the font resolver before the OCR layer constructs any XFont.
        WindowsFontResolver.EnsureRegistered();

        var winRtDoc = await _renderService.LoadWinRtDocumentAsync(inputPdfPath);
        // The source is opened only when its metadata is kept.
        using PdfDocument? metadataSource = settings.StripMetadataAndAnnotations
            ? null
            : PdfReader.Open(inputPdfPath, PdfDocumentOpenMode.Import);

        // GetFullPath makes a bare file name resolve to a real folder before it is created.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPdfPath))!);

        long maxBytes = settings.TargetMaxMegabytes > 0
            ? (long)(settings.TargetMaxMegabytes * 1024 * 1024)
            : long.MaxValue;

        // Each pass that misses the size target retries at 80% of the DPI, never below 72: 150
        // steps to 120, 96, 76, 72.
        int dpi = settings.TargetDpi;
        while (true)
        {
            await BuildImageOnlyPdfAsync(winRtDoc, metadataSource, outputPdfPath, settings, dpi, cancellationToken);
            if (new FileInfo(outputPdfPath).Length <= maxBytes || dpi <= MinimumDpi) break;
            dpi = Math.Max(MinimumDpi, (int)(dpi * 0.8));
        }

        return new SanitizeCompressResult(outputPdfPath, new FileInfo(inputPdfPath).Length,
            new FileInfo(outputPdfPath).Length, dpi);
    }

    private async Task BuildImageOnlyPdfAsync(
        Windows.Data.Pdf.PdfDocument winRtDoc,
        PdfDocument? metadataSource,
        string outputPdfPath,
        SanitizeCompressSettings settings,
        int dpi,
        CancellationToken cancellationToken)
    {
        using var outputDoc = new PdfDocument();

        PdfRedactionService.CopyOrScrubDocumentInfo(outputDoc, metadataSource, "VaultPDF Offline Sanitizer");

        for (int pageNum = 1; pageNum <= winRtDoc.PageCount; pageNum++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var rendered = await _renderService.RenderPageFromDocumentAsync(winRtDoc, pageNum, dpi);
            byte[] jpegBytes = EncodeJpeg(rendered.PngBytes, settings.JpegQuality, settings.ConvertToGrayscale);

            var page = outputDoc.AddPage();
            page.Width = XUnit.FromPoint(rendered.PageWidthPoints);
            page.Height = XUnit.FromPoint(rendered.PageHeightPoints);

            using var gfx = XGraphics.FromPdfPage(page);
            using var imgStream = new MemoryStream(jpegBytes, 0, jpegBytes.Length, writable: false, publiclyVisible: true);
            using var image = XImage.FromStream(imgStream);
            gfx.DrawImage(image, 0, 0, rendered.PageWidthPoints, rendered.PageHeightPoints);

            if (settings.PreserveSearchableOcr)
            {
                var ocr = await _ocrService.RecognizePngAsync(rendered.PngBytes);
                PdfRedactionService.DrawInvisibleOcrTextLayer(gfx, ocr, rendered.PageWidthPoints, rendered.PageHeightPoints);
            }
        }

        outputDoc.Save(outputPdfPath);
    }

    private static byte[] EncodeJpeg(byte[] pngBytes, int quality, bool grayscale)
    {
        using var input = new MemoryStream(pngBytes);
        var decoder = new PngBitmapDecoder(input, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        BitmapSource frame = decoder.Frames[0];
        if (grayscale)
            frame = new FormatConvertedBitmap(frame, System.Windows.Media.PixelFormats.Gray8, null, 0);

        var encoder = new JpegBitmapEncoder { QualityLevel = Math.Clamp(quality, 1, 100) };
        encoder.Frames.Add(BitmapFrame.Create(frame));

        using var output = new MemoryStream();
        encoder.Save(output);
        return output.ToArray();
    }
}
