using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows.Media.Imaging;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;
using WinRtBitmapDecoder = Windows.Graphics.Imaging.BitmapDecoder;
using WinRtBitmapEncoder = Windows.Graphics.Imaging.BitmapEncoder;

namespace VaultPDF.Services;

/// <summary>
/// Rasterizes PDF pages offline with the built-in Windows PDF renderer (Windows.Data.Pdf).
/// </summary>
public sealed class PdfRenderService
{
    /// <summary>
    /// Loads from the file's bytes, so no handle stays on the file while the document lives and
    /// callers can overwrite or move the file they have just rendered.
    /// </summary>
    public async Task<PdfDocument> LoadWinRtDocumentAsync(string path)
    {
        byte[] bytes = await File.ReadAllBytesAsync(path);
        var stream = new InMemoryRandomAccessStream();
        await stream.WriteAsync(bytes.AsBuffer());
        stream.Seek(0);
        return await PdfDocument.LoadFromStreamAsync(stream);
    }

    /// <summary>
    /// Renders one page to PNG at the given DPI. The reported page size is in points and is the
    /// upright size, as the page is displayed with its rotation applied.
    /// </summary>
    public async Task<RenderedPdfPage> RenderPageFromDocumentAsync(PdfDocument doc, int pageNumber1Based, int dpi)
    {
        using PdfPage page = doc.GetPage((uint)(pageNumber1Based - 1));

        // PdfPage.Size is in DIPs (1/96 inch). At 192 DPI a 816 DIP wide Letter page renders
        // 1632 pixels wide.
        double widthDips = page.Size.Width;
        double heightDips = page.Size.Height;
        uint pixelWidth = (uint)Math.Max(1, Math.Round(widthDips * dpi / 96.0));
        uint pixelHeight = (uint)Math.Max(1, Math.Round(heightDips * dpi / 96.0));

        var options = new PdfPageRenderOptions
        {
            DestinationWidth = pixelWidth,
            DestinationHeight = pixelHeight,
            BackgroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255),
            BitmapEncoderId = WinRtBitmapEncoder.PngEncoderId
        };

        using var stream = new InMemoryRandomAccessStream();
        await page.RenderToStreamAsync(stream, options);

        using Stream pngStream = stream.GetInputStreamAt(0).AsStreamForRead();
        using var buffer = new MemoryStream();
        await pngStream.CopyToAsync(buffer);

        // 96 DIPs = 72 points, so 816 × 1056 DIPs is a 612 × 792 pt Letter page.
        return new RenderedPdfPage(buffer.ToArray(), (int)pixelWidth, (int)pixelHeight,
            widthDips * 0.75, heightDips * 0.75);
    }

    public async Task<RenderedPdfPage> RenderPageAsync(string pdfPath, int pageNumber, int dpi)
    {
        PdfDocument doc = await LoadWinRtDocumentAsync(pdfPath);
        return await RenderPageFromDocumentAsync(doc, pageNumber, dpi);
    }

    /// <summary>Frozen, fully loaded image, so it can be shown from any thread.</summary>
    public static BitmapImage BytesToBitmapImage(byte[] bytes)
    {
        using var ms = new MemoryStream(bytes);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = ms;
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Bgra8 premultiplied, a format the Windows OCR engine accepts, scaled down (same aspect)
    /// when a side exceeds <see cref="OcrEngine.MaxImageDimension"/>, which the engine refuses.
    /// </summary>
    public static async Task<SoftwareBitmap> DecodePngToSoftwareBitmapAsync(byte[] png)
    {
        using var stream = new InMemoryRandomAccessStream();
        await stream.WriteAsync(png.AsBuffer());
        stream.Seek(0);
        WinRtBitmapDecoder decoder = await WinRtBitmapDecoder.CreateAsync(stream);
        double scale = Math.Min(1.0, (double)OcrEngine.MaxImageDimension / Math.Max(decoder.PixelWidth, decoder.PixelHeight));
        var transform = new BitmapTransform
        {
            ScaledWidth = (uint)Math.Max(1, Math.Floor(decoder.PixelWidth * scale)),
            ScaledHeight = (uint)Math.Max(1, Math.Floor(decoder.PixelHeight * scale)),
            InterpolationMode = BitmapInterpolationMode.Fant
        };
        return await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
            transform, ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage);
    }
}
