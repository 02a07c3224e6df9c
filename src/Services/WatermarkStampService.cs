using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using VaultPDF.Models;

namespace VaultPDF.Services;

/// <summary>One-time watermark deploy configuration.</summary>
public sealed class WatermarkStampSettings
{
    // Corporate Professional Watermark
    public bool EnableWatermark { get; set; } = true;
    public string WatermarkText { get; set; } = "DRAFT";
    public double WatermarkFontSize { get; set; } = 64;
    public double WatermarkAngle { get; set; } = -42;
    /// <summary>
    /// The value is a percentage, so the range is 0 to 100, not 0 to 1.
    /// </summary>
    public int WatermarkOpacity { get; set; } = 42; // 0-100%
    public string WatermarkColorHex { get; set; } = "#DC2626";
    public bool AppendDateToWatermark { get; set; }

    // Exhibit Stickers
    public bool EnableExhibitSticker { get; set; }
    public string ExhibitPrefix { get; set; } = "EXHIBIT ";
    public bool UseAlphabeticalExhibits { get; set; } = true;
    public int StartExhibitIndex { get; set; } = 1;
    public bool ExhibitFirstPageOnly { get; set; } = true;
    public string ExhibitColorHex { get; set; } = "#FEF08A";
    /// <summary>
    /// No explicit default, so this is the enum's zero value, unlike LogoPosition below.
    /// </summary>
    public StampPosition ExhibitPosition { get; set; }

    // Hybrid Logo
    public string? LogoImagePath { get; set; }
    public StampPosition LogoPosition { get; set; } = StampPosition.TopLeft;
    public double LogoWidthPoints { get; set; } = 90;
}

public sealed record WatermarkStampResult(string OutputPath, string ExhibitLabelApplied, int PagesStamped);

/// <summary>
/// Draws a diagonal watermark, an exhibit sticker and a logo on every page, all on the page's
/// upright visible canvas so they appear where expected whatever the page rotation or CropBox.
/// </summary>
public sealed class WatermarkStampService
{
    private const double EdgeMargin = 24;

    /// <summary>
    /// exhibitNumber is 1-based within the run and is offset by StartExhibitIndex, so with the
    /// default start 2 gives "EXHIBIT B". The label is empty when stickers are off.
    /// </summary>
    public WatermarkStampResult ApplyStamps(string inputPdfPath, string outputPdfPath,
        WatermarkStampSettings settings, int exhibitNumber)
    {
        string label = settings.EnableExhibitSticker
            ? settings.ExhibitPrefix + FormatExhibitToken(settings.StartExhibitIndex + exhibitNumber - 1, settings.UseAlphabeticalExhibits)
            : string.Empty;

        // Registration runs before any XFont below is constructed.
        WindowsFontResolver.EnsureRegistered();
        using PdfDocument doc = PdfReader.Open(inputPdfPath, PdfDocumentOpenMode.Modify);

        string watermarkText = settings.AppendDateToWatermark
            ? $"{settings.WatermarkText} {DateTime.Now:yyyy-MM-dd}"
            : settings.WatermarkText;
        var (wr, wg, wb) = PdfRedactionService.ParseHexRgb(settings.WatermarkColorHex);
        // Opacity is a percentage: 42 gives alpha 107 of 255.
        int alpha = (int)Math.Round(Math.Clamp(settings.WatermarkOpacity, 0, 100) * 255 / 100.0);
        var watermarkBrush = new XSolidBrush(XColor.FromArgb(alpha, wr, wg, wb));
        var watermarkFont = new XFont("Arial", settings.WatermarkFontSize, XFontStyleEx.Bold);

        var (er, eg, eb) = PdfRedactionService.ParseHexRgb(settings.ExhibitColorHex);
        var stickerBrush = new XSolidBrush(XColor.FromArgb(255, er, eg, eb));
        var stickerBorder = new XPen(XColor.FromArgb(255, 30, 41, 59), 1);
        var stickerTextBrush = new XSolidBrush(XColor.FromArgb(255, 17, 24, 39));
        var stickerFont = new XFont("Arial", 14, XFontStyleEx.Bold);

        using XImage? logo = !string.IsNullOrWhiteSpace(settings.LogoImagePath) && File.Exists(settings.LogoImagePath)
            ? XImage.FromFile(settings.LogoImagePath)
            : null;

        int pagesStamped = 0;
        for (int pageIndex = 0; pageIndex < doc.PageCount; pageIndex++)
        {
            PdfPage page = doc.Pages[pageIndex];
            using XGraphics gfx = XGraphics.FromPdfPage(page);
            var (width, height) = PdfPageCanvasHelper.BeginUprightVisibleCanvas(gfx, page);

            if (settings.EnableWatermark && !string.IsNullOrWhiteSpace(watermarkText))
            {
                XGraphicsState state = gfx.Save();
                gfx.RotateAtTransform(settings.WatermarkAngle, new XPoint(width / 2, height / 2));
                gfx.DrawString(watermarkText, watermarkFont, watermarkBrush,
                    new XRect(0, 0, width, height), XStringFormats.Center);
                gfx.Restore(state);
            }

            if (settings.EnableExhibitSticker && (pageIndex == 0 || !settings.ExhibitFirstPageOnly))
            {
                // Padding is 10 pt per side horizontally and 6 pt vertically around the label.
                XSize textSize = gfx.MeasureString(label, stickerFont);
                double boxW = textSize.Width + 20;
                double boxH = textSize.Height + 12;
                XPoint origin = BatesStampService.GetBoxOrigin(width, height, boxW, boxH, settings.ExhibitPosition, EdgeMargin);
                var rect = new XRect(origin.X, origin.Y, boxW, boxH);
                gfx.DrawRoundedRectangle(stickerBorder, stickerBrush, rect, new XSize(6, 6));
                gfx.DrawString(label, stickerFont, stickerTextBrush, rect, XStringFormats.Center);
            }

            if (logo is not null)
            {
                // Height follows the image's aspect ratio: a 400×100 px logo at 90 pt is 22.5 pt tall.
                double logoW = settings.LogoWidthPoints;
                double logoH = logoW * logo.PixelHeight / logo.PixelWidth;
                XPoint origin = BatesStampService.GetBoxOrigin(width, height, logoW, logoH, settings.LogoPosition, EdgeMargin);
                gfx.DrawImage(logo, origin.X, origin.Y, logoW, logoH);
            }

            pagesStamped++;
        }

        // GetFullPath makes a bare file name resolve to a real folder before it is created.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPdfPath))!);
        doc.Save(outputPdfPath);

        return new WatermarkStampResult(outputPdfPath, label, pagesStamped);
    }

    /// <summary>
    /// Alphabetical tokens use bijective base 26: 1 → A, 26 → Z, 27 → AA, 53 → BA. Non-positive
    /// numbers, and all numbers when not alphabetical, are returned as digits.
    /// </summary>
    public static string FormatExhibitToken(int number, bool alphabetical)
    {
        if (!alphabetical || number <= 0) return number.ToString();

        var token = new StringBuilder();
        while (number > 0)
        {
            number--;
            token.Insert(0, (char)('A' + number % 26));
            number /= 26;
        }
        return token.ToString();
    }
}
