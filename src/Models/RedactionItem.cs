namespace VaultPDF.Models;

/// <summary>One proposed or drawn redaction box on one page.</summary>
public sealed class RedactionItem : ObservableModel
{
    private int _pageNumber;
    private string? _reasonCode;
    private bool _isEnabled = true;

    public Guid Id { get; set; } = Guid.NewGuid();

    public int PageNumber
    {
        get => _pageNumber;
        set => SetField(ref _pageNumber, value);
    }

    public PiiCategory Category { get; set; }
    public DetectionSource Source { get; set; }
    public NormalizedRect Bounds { get; set; }
    public string? MatchedText { get; set; }
    public string? MaskedPreview { get; set; }

    public string? ReasonCode
    {
        get => _reasonCode;
        set => SetField(ref _reasonCode, value);
    }

    public string? LabelOverride { get; set; }

    public bool IsEnabled
    {
        get => _isEnabled;
        set => SetField(ref _isEnabled, value);
    }

    public string CategoryDisplay => Category switch
    {
        PiiCategory.BankAccount => "Bank Account",
        PiiCategory.RoutingNumber => "Routing Number",
        PiiCategory.CreditCard => "Credit Card",
        PiiCategory.DateOfBirth => "Date of Birth",
        PiiCategory.Custom => "Custom Term",
        PiiCategory.Manual => "Manual Box",
        _ => Category.ToString()
    };

    public string SourceBadge => Source switch
    {
        DetectionSource.OfflineOcr => "OCR",
        DetectionSource.ManualDraw => "Manual",
        _ => "Text"
    };

    public string CategoryColorHex => Category switch
    {
        PiiCategory.SSN => "#EF4444",
        PiiCategory.EIN => "#F97316",
        PiiCategory.BankAccount => "#EAB308",
        PiiCategory.RoutingNumber => "#84CC16",
        PiiCategory.CreditCard => "#EC4899",
        PiiCategory.Phone => "#06B6D4",
        PiiCategory.Email => "#3B82F6",
        PiiCategory.DateOfBirth => "#A855F7",
        PiiCategory.Custom => "#14B8A6",
        _ => "#F43F5E"
    };

    /// <summary>The number categories that FRCP 5.2 lets a filing show the last four digits of.</summary>
    public bool SupportsKeepLast4 => Category is PiiCategory.SSN or PiiCategory.EIN
        or PiiCategory.BankAccount or PiiCategory.RoutingNumber or PiiCategory.CreditCard;

    /// <summary>
    /// With keepLast4 on a supporting item, the box stops before the last four characters of the
    /// matched text. Widths are shared out per character, with separators (hyphens, spaces) counted
    /// as half a digit, as they are about half as wide in the usual fonts.
    /// </summary>
    public NormalizedRect GetEffectiveBounds(bool keepLast4)
    {
        var text = MatchedText?.Trim() ?? string.Empty;
        if (!keepLast4 || !SupportsKeepLast4 || text.Length <= 4) return Bounds;

        static double Weight(char c) => char.IsLetterOrDigit(c) ? 1.0 : 0.5;
        double covered = text[..^4].Sum(Weight);
        double fraction = covered / text.Sum(Weight);
        return Bounds with { Width = Bounds.Width * fraction };
    }
}
