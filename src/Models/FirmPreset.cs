namespace VaultPDF.Models;

/// <summary>A saved matter or firm setup: detectors, reason code and Bates numbering.</summary>
public sealed class FirmPreset
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public bool IsBuiltIn { get; set; }

    public bool DetectSsn { get; set; } = true;
    public bool DetectEin { get; set; } = true;
    public bool DetectBankAccount { get; set; } = true;
    public bool DetectRoutingNumber { get; set; } = true;
    public bool DetectCreditCard { get; set; } = true;
    public bool DetectDob { get; set; } = true;
    public bool DetectPhone { get; set; } = true;
    public bool DetectEmail { get; set; } = true;
    public bool KeepLast4Digits { get; set; }
    public string DefaultReasonCode { get; set; } = "PII / FRCP 5.2";
    public bool StampReasonCodeOnBar { get; set; }

    public string BatesPrefix { get; set; } = "CONF-";
    public int NextBatesNumber { get; set; } = 1;
    public int BatesZeroPadDigits { get; set; } = 6;
    public StampPosition BatesPosition { get; set; } = StampPosition.BottomRight;
    public bool IncludeConfidentialityLabel { get; set; }
    public string ConfidentialityLabel { get; set; } = "CONFIDENTIAL — ATTORNEY-CLIENT PRIVILEGED";
}
