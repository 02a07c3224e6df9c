/*
 * Holds the outcome of a license check and the fields a license payload carries, with defaults for
 * tier, seat count and issue time.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;

namespace VaultPDF.Services;

public sealed record LicenseVerificationResult(
    bool IsValid,
    string StatusMessage,
    LicensePayload? Payload);

public sealed class LicensePayload
{
    public string Licensee { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Tier { get; set; } = "Firm";
    public string Computer { get; set; } = "";
    public int MaxSeats { get; set; } = 5;
    /// <summary>
    /// A payload deserialized without this field keeps its creation time as the issue time.
    /// </summary>
    public DateTime IssuedUtc { get; set; } = DateTime.UtcNow;
    public DateTime? ExpiresUtc { get; set; }
}
