using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using VaultPDF.Models;

namespace VaultPDF.Services;

/// <summary>
/// One recognised word with normalized top-left page bounds (0–1).
/// <paramref name="LineIndex"/> is base 0.
/// </summary>
public sealed record OcrWordToken(string Text, NormalizedRect Bounds, int LineIndex);

/// <summary>
/// Result of offline OCR for one raster page: the recognised line texts, per-word normalized
/// bounds, and the OCR engine's BCP-47 language tag.
/// </summary>
public sealed record OcrPageResult(string FullText, List<OcrWordToken> Words, string LanguageUsed);

/// <summary>
/// Wraps <c>Windows.Media.Ocr.OcrEngine</c> so image-only pages can be searched without
/// network OCR.
/// </summary>
public sealed class OfflineOcrService
{
    /// <summary>BCP-47 tags and display names registered with Windows OCR on this PC.</summary>
    public IReadOnlyList<(string Tag, string Display)> GetAvailableLanguages()
    {
        // The fallback entry keeps the list non-empty even with no recognizers installed. Choosing
        // it can still yield a "none" result.
        var languages = new List<(string Tag, string Display)>();
        foreach (var lang in OcrEngine.AvailableRecognizerLanguages)
            languages.Add((lang.LanguageTag, $"{lang.DisplayName} ({lang.LanguageTag})"));
        if (languages.Count == 0)
            languages.Add(("en-US", "English (en-US)"));
        return languages;
    }

    /// <summary>Recognise text from PNG bytes (same rasters <see cref="PdfRenderService"/> produces).</summary>
    public async Task<OcrPageResult> RecognizePngAsync(byte[] pngBytes, string preferredLanguageTag = "en-US")
    {
        var bitmap = await PdfRenderService.DecodePngToSoftwareBitmapAsync(pngBytes);
        try
        {
            return await RecognizeBitmapAsync(bitmap, preferredLanguageTag);
        }
        finally
        {
            bitmap?.Dispose();
        }
    }

    /// <summary>Recognise text from an already-decoded <see cref="SoftwareBitmap"/>.</summary>
    public async Task<OcrPageResult> RecognizeBitmapAsync(SoftwareBitmap bitmap, string preferredLanguageTag = "en-US")
    {
        OcrEngine? engine = null;
        // An empty tag skips straight to the user-profile languages.
        if (!string.IsNullOrWhiteSpace(preferredLanguageTag))
        {
            try
            {
                var lang = new Windows.Globalization.Language(preferredLanguageTag);
                if (OcrEngine.IsLanguageSupported(lang))
                    engine = OcrEngine.TryCreateFromLanguage(lang);
            }
            catch
            {
                // Invalid tag — fall through to user profile / first available.
            }
        }

        // Engine order: preferred tag, then user-profile languages, then the first installed
        // recognizer.
        engine ??= OcrEngine.TryCreateFromUserProfileLanguages();
        if (engine is null && OcrEngine.AvailableRecognizerLanguages.Count > 0)
            engine = OcrEngine.TryCreateFromLanguage(OcrEngine.AvailableRecognizerLanguages[0]);

        // With no recognizer at all, an empty result is returned instead of throwing.
        if (engine is null)
            return new OcrPageResult(string.Empty, [], "none");

        var result = await engine.RecognizeAsync(bitmap);

        // The floor of 1 avoids division by zero on a zero-size bitmap.
        var width = Math.Max(1.0, bitmap.PixelWidth);
        var height = Math.Max(1.0, bitmap.PixelHeight);

        var tokens = new List<OcrWordToken>();
        var lines = new List<string>();
        var lineIndex = 0;

        foreach (var line in result.Lines)
        {
            lines.Add(line.Text);
            foreach (var word in line.Words)
            {
                var r = word.BoundingRect; // Windows.Foundation.Rect — pixel space, top-left origin
                // Sizes are floored at 0.001 so every box keeps a non-zero area. For example, a
                // 2-pixel-high word on a 3000-pixel page gives 0.00067, which is raised to 0.001.
                var bounds = new NormalizedRect(
                    Math.Clamp(r.X / width, 0, 1),
                    Math.Clamp(r.Y / height, 0, 1),
                    Math.Clamp(r.Width / width, 0.001, 1),
                    Math.Clamp(r.Height / height, 0.001, 1));
                tokens.Add(new OcrWordToken(word.Text, bounds, lineIndex));
            }

            // This advances even for lines with no words, so LineIndex always indexes the line
            // list.
            lineIndex++;
        }

        // FullText lines follow result.Lines order, so line i of FullText is the line with
        // LineIndex i.
        return new OcrPageResult(
            string.Join(Environment.NewLine, lines),
            tokens,
            engine.RecognizerLanguage.LanguageTag);
    }
}
