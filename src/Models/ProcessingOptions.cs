/*
 * Mutable settings classes, one per processing feature: Bates numbering and labels, OCR, page
 * splitting, sanitizing and compression, and PDF passwords with permissions. Every property has a
 * default, so a newly created instance can be used without further setup. BatesSettings is the
 * only class with logic, which turns a counter value into stamp text.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;


namespace VaultPDF.Models;

public sealed class BatesSettings
{
    public string Prefix { get; set; } = "CONF-";
    public string Suffix { get; set; } = string.Empty;
    public int StartNumber { get; set; } = 1;
    /// <summary>
    /// Requested digit count; FormatNumber clamps it to the range 1 to 12, so 0 behaves as 1 and 20
    /// behaves as 12.
    /// </summary>
    public int ZeroPadDigits { get; set; } = 6;
    public StampPosition Position { get; set; } = StampPosition.BottomRight;
    public bool SkipFirstPage { get; set; } = false;

    /// <summary>
    /// Joins prefix, zero-padded number and suffix. With the defaults, 42 becomes CONF-000042.
    /// PadLeft never truncates, so 1234567 keeps all seven digits and becomes CONF-1234567.
    /// </summary>
    public string FormatNumber(int number) =>
        Prefix + number.ToString().PadLeft(Math.Clamp(ZeroPadDigits, 1, 12), '0') + Suffix;

    public string FontFamily { get; set; } = "Courier New";
    public double FontSize { get; set; } = 10.5;
    public string TextColorHex { get; set; } = "#111827";
    public bool DrawWhiteBackgroundPill { get; set; } = true;
    public double MarginPoints { get; set; } = 24.0;
    public bool ContinuousAcrossBatch { get; set; } = true;
    public bool IncludeConfidentialityLabel { get; set; } = false;
    public string ConfidentialityLabel { get; set; } = "CONFIDENTIAL — ATTORNEY-CLIENT PRIVILEGED";
    public StampPosition ConfidentialityPosition { get; set; } = StampPosition.BottomLeft;
}

public sealed class OcrSettings
{
    public string LanguageTag { get; set; } = "en-US";
    public int RenderDpi { get; set; } = 200;
    public bool SkipPagesWithExistingText { get; set; } = false;
    public bool CreateSearchablePdf { get; set; } = true;
    public bool ExportTextSidecar { get; set; } = true;
}

public sealed class SplitSettings
{
    public SplitMode Mode { get; set; } = SplitMode.EveryNPages;
    public int EveryNPages { get; set; } = 1;
    public string RangesExpression { get; set; } = "1-3, 4-end";
    public string ExtractPagesExpression { get; set; } = "1, 3-5";
    public string MergedOutputFileName { get; set; } = "Merged_Document.pdf";
    public double BlankPageThresholdPercent { get; set; } = 0.45;
    /// <summary>
    /// All the keywords are stored in one comma-separated string, not as a list.
    /// </summary>
    public string SeparatorKeywords { get; set; } = "VAULTPDF BATCH SEPARATOR, ---SPLIT---, NEXT DOCUMENT, SEPARATOR SHEET";
    public bool DiscardSeparatorPages { get; set; } = true;
}

public sealed class SanitizeCompressSettings
{
    public bool ConvertToGrayscale { get; set; } = false;
    public int TargetDpi { get; set; } = 150;
    public int JpegQuality { get; set; } = 72;
    public bool StripMetadataAndAnnotations { get; set; } = true;
    public double TargetMaxMegabytes { get; set; } = 0.0;
    public bool PreserveSearchableOcr { get; set; } = false;
}

/// <summary>
/// By default only printing is allowed; copying content and modifying the document are both off.
/// </summary>
public sealed class PdfSecurityOptions
{
    public string UserPassword { get; set; } = string.Empty;
    public string OwnerPassword { get; set; } = string.Empty;
    public bool AllowPrint { get; set; } = true;
    public bool AllowCopyContent { get; set; } = false;
    public bool AllowModify { get; set; } = false;
}
