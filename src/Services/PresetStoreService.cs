using System.IO;
using System.Text.Json;
using VaultPDF.Models;

namespace VaultPDF.Services;

/// <summary>
/// Loads firm Bates/redaction presets from a JSON file in user AppData.
/// Ships three sample presets and persists per-firm
/// modifications (e.g. auto-advancing Bates counters) across sessions.
/// </summary>
public sealed class PresetStoreService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _storePath;

    /// <summary>
    /// Creates the store. Pass a non-empty path (e.g. "C:\Temp\tests\presets.json") to override
    /// the live AppData location; omit / pass null for normal app behaviour.
    /// </summary>
    public PresetStoreService(string? customStorePath = null)
    {
        // A blank or whitespace-only path counts as no override, so the store falls back to the
        // AppData location.
        if (!string.IsNullOrWhiteSpace(customStorePath))
        {
            _storePath = customStorePath;
            return;
        }
        string folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VaultPDF");
        _storePath = Path.Combine(folder, "presets.json");
    }

    /// <summary>
    /// Never returns an empty list. A missing file, unreadable JSON, a literal null or an empty
    /// array all reinstate the built-ins; a file that fails to read or parse is left as it is.
    /// </summary>
    public List<FirmPreset> LoadPresets()
    {
        bool readFailed = false;
        try
        {
            if (File.Exists(_storePath))
            {
                string json = File.ReadAllText(_storePath);
                List<FirmPreset>? loaded = JsonSerializer.Deserialize<List<FirmPreset>>(json, JsonOptions);
                // An empty array is treated like a missing file, so deleting every entry by hand
                // restores the three built-ins on next load.
                if (loaded is { Count: > 0 }) return loaded;
            }
        }
        catch { readFailed = true; /* fall back to built-ins */ }

        // After a read or parse failure the file is not rewritten, so the custom presets and
        // counters in it are not replaced by the built-ins.
        List<FirmPreset> builtIn = CreateBuiltInPresets();
        if (!readFailed) SavePresets(builtIn);
        return builtIn;
    }

    public void SavePresets(List<FirmPreset> presets)
    {
        // GetFullPath makes a bare file name resolve to the working directory, so GetDirectoryName
        // has a folder to create. CreateDirectory does nothing if the folder exists.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_storePath))!);
        string json = JsonSerializer.Serialize(presets, JsonOptions);
        File.WriteAllText(_storePath, json);
    }

    /// <summary>
    /// Matches by Id and replaces the whole object rather than merging fields. An unknown Id is
    /// appended. The full list is rewritten either way.
    /// </summary>
    public FirmPreset UpsertPreset(List<FirmPreset> presets, FirmPreset updated)
    {
        int idx = presets.FindIndex(p => p.Id == updated.Id);
        if (idx >= 0) presets[idx] = updated; else presets.Add(updated);
        SavePresets(presets);
        return updated;
    }

    public void AdvanceBatesCounter(List<FirmPreset> presets, string presetId, int nextNumber)
    {
        FirmPreset? target = presets.FirstOrDefault(p => p.Id == presetId);
        if (target == null) return;
        // Clamped so numbering never starts below 1; for example 0 or -5 is stored as 1. An
        // unknown presetId changes nothing and writes nothing.
        target.NextBatesNumber = Math.Max(1, nextNumber);
        SavePresets(presets);
    }

    public bool DeletePreset(List<FirmPreset> presets, string presetId)
    {
        FirmPreset? target = presets.FirstOrDefault(p => p.Id == presetId);
        // Built-in presets cannot be removed. Both refusals return false without touching the
        // file.
        if (target == null || target.IsBuiltIn) return false;
        presets.Remove(target);
        SavePresets(presets);
        return true;
    }

    /// <summary>Ships the three built-in firm presets.</summary>
    public static List<FirmPreset> CreateBuiltInPresets() =>
    [
        new FirmPreset
        {
            // Ids are the match keys for Upsert, Advance and Delete, so renaming one leaves
            // presets already saved under the old Id unmatched.
            Id = "builtin-frcp52",
            Name = "Court Discovery — FRCP 5.2",
            Description = "Shows last 4 digits of SSN/Financial accounts per FRCP 5.2, stamps DISC- Bates numbers and Protective Order notice.",
            IsBuiltIn = true,
            DetectSsn = true, DetectEin = true, DetectBankAccount = true, DetectRoutingNumber = true, DetectCreditCard = true, DetectDob = true, DetectPhone = false, DetectEmail = false,
            KeepLast4Digits = true, DefaultReasonCode = "PII / FRCP 5.2", StampReasonCodeOnBar = true,
            BatesPrefix = "DISC-", NextBatesNumber = 1, BatesZeroPadDigits = 6, BatesPosition = StampPosition.BottomRight,
            IncludeConfidentialityLabel = true, ConfidentialityLabel = "CONFIDENTIAL — SUBJECT TO PROTECTIVE ORDER"
        },
        new FirmPreset
        {
            Id = "builtin-cpa",
            Name = "CPA Tax Packet",
            Description = "Redacts SSN, EIN, Bank & Routing numbers (keeping last 4 digits for account matching) with sequential TAX- Bates numbering.",
            IsBuiltIn = true,
            DetectSsn = true, DetectEin = true, DetectBankAccount = true, DetectRoutingNumber = true, DetectCreditCard = true, DetectDob = false, DetectPhone = false, DetectEmail = false,
            KeepLast4Digits = true, DefaultReasonCode = "Tax / Financial PII", StampReasonCodeOnBar = false,
            BatesPrefix = "TAX-", NextBatesNumber = 1, BatesZeroPadDigits = 5, BatesPosition = StampPosition.BottomRight,
            IncludeConfidentialityLabel = true, ConfidentialityLabel = "CONFIDENTIAL — TAXPAYER RECORDS"
        },
        new FirmPreset
        {
            Id = "builtin-realestate",
            Name = "Real Estate Closing",
            Description = "Full redaction of SSN, Escrow/Loan accounts, wire routing, phone & email with CLOSING- Bates numbering.",
            IsBuiltIn = true,
            DetectSsn = true, DetectEin = true, DetectBankAccount = true, DetectRoutingNumber = true, DetectCreditCard = true, DetectDob = true, DetectPhone = true, DetectEmail = true,
            KeepLast4Digits = false, DefaultReasonCode = "Escrow / Financial PII", StampReasonCodeOnBar = false,
            BatesPrefix = "CLOSING-", NextBatesNumber = 1, BatesZeroPadDigits = 5, BatesPosition = StampPosition.BottomRight,
            IncludeConfidentialityLabel = true, ConfidentialityLabel = "CONFIDENTIAL — ESCROW & CLOSING FILE"
        }
    ];
}
