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
