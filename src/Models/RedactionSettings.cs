namespace VaultPDF.Models;

/// <summary>
/// What to detect and how to burn it. The defaults are what the hot folder runs with when no
/// settings are handed in.
/// </summary>
public sealed class RedactionSettings
{
    public bool DetectSsn { get; set; } = true;
    public bool DetectEin { get; set; } = true;
    public bool DetectBankAccount { get; set; } = true;
    public bool DetectRoutingNumber { get; set; } = true;
    public bool DetectCreditCard { get; set; } = true;
    public bool DetectPhone { get; set; } = true;
    public bool DetectEmail { get; set; } = true;
    public bool DetectDob { get; set; } = true;
    /// <summary>One term per line; a line starting with "regex:" is a pattern.</summary>
    public string CustomTermsRaw { get; set; } = string.Empty;
    public bool KeepLast4Digits { get; set; }
    /// <summary>Empty means each category gets its StandardReasonCodes default.</summary>
    public string DefaultReasonCode { get; set; } = string.Empty;
    public bool StampReasonCodeOnBar { get; set; }
    public string FillColorHex { get; set; } = "#000000";
    public string LabelText { get; set; } = "REDACTED";
    public bool ShowCategoryInLabel { get; set; }
    public bool ShowLabel { get; set; } = true;
    public bool ReOcrAfterRedaction { get; set; } = true;
    public bool ScrubMetadata { get; set; } = true;
    public bool FlattenAllPages { get; set; }
    public bool AutoOcrScannedPagesDuringScan { get; set; } = true;
    public int FlattenDpi { get; set; } = 200;
}
