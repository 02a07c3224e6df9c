using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace VaultPDF.Services;

/// <summary>
/// Offline, tamper-evident license service: an ECDSA-signed token bound to the machine,
/// verified with an embedded public key; no network.
///
/// Key format:  VPDF-{base64url(payload-json)}.{base64url(signature)}
/// where the signature is ECDSA P-256 over the payload bytes. The PUBLIC key ships in the
/// app; the PRIVATE key lives only with the build/sales process (see LicenseTool).
///
/// Machine binding: payload.Computer must equal this PC's Computer code (the registry
/// MachineGuid, SHA-256, first 32 hex, lowercase). Expiry is optional.
/// Fail-closed: any signature mismatch → unlicensed. Local verification has no licensing
/// server and therefore no single point of failure — the offline-resilience property.
/// </summary>
public sealed class OfflineLicenseService
{
    /// <summary>Tamper-evident SPKI public key (P-256, base64).</summary>
    public const string DefaultPublicKeySpkiBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE3lTl+bMTganP4869BRGzXQdGgL2LOeIZUkuauJHJat0mAOLDXPRAnEzZmoU4eWtwQ/xI6QekiWBalW12qWEU4g==";

    /// <summary>
    /// Used by VerifyKey both to verify signatures and to decide whether machine binding applies.
    /// </summary>
    private readonly string _publicKeySpkiBase64;
    private readonly string _licenseFilePath;

    /// <summary>This PC's Computer code: registry MachineGuid → SHA-256 → first 32 hex, lowercase.</summary>
    internal static string ComputerCode()
    {
        using var root = Microsoft.Win32.RegistryKey.OpenBaseKey(
            Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
        using var crypto = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        var guid = crypto?.GetValue("MachineGuid") as string;
        // A missing, unparseable or empty MachineGuid gives "", which never matches a non-empty
        // payload.Computer, so default-key licenses then never validate.
        if (!Guid.TryParse(guid, out var g) || g == Guid.Empty)
            return "";
        // The "vaultpdf:" prefix and the "D" format (lowercase, hyphenated) must match what the
        // issuing side hashes; changing either changes every Computer code and orphans issued
        // keys.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("vaultpdf:" + g.ToString("D")));
        // 32 hex characters are the first 16 hash bytes; ToHexString is uppercase, and
        // payload.Computer is compared case-sensitively, so the issuer must also use lowercase.
        return Convert.ToHexString(hash)[..32].ToLowerInvariant();
    }

    public OfflineLicenseService(string? customPublicKeySpkiBase64 = null, string? customLicenseFilePath = null)
    {
        // A blank custom key falls back to the default, and passing the default text exactly keeps
        // machine binding on.
        _publicKeySpkiBase64 = string.IsNullOrWhiteSpace(customPublicKeySpkiBase64) ? DefaultPublicKeySpkiBase64 : customPublicKeySpkiBase64;
        _licenseFilePath = string.IsNullOrWhiteSpace(customLicenseFilePath)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VaultPDF", "license.key")
            : customLicenseFilePath;
    }

    /// <summary>Local on-disk verification loader.</summary>
    public LicenseVerificationResult LoadAndVerifyStoredLicense()
    {
        // No file is the normal evaluation state, not an error.
        if (!File.Exists(_licenseFilePath))
            return new LicenseVerificationResult(false, "Evaluation Mode (Unlicensed)", null);

        // Only read failures are caught here; VerifyKey turns its own failures into results and
        // does not throw.
        try
        {
            var key = File.ReadAllText(_licenseFilePath).Trim();
            return VerifyKey(key);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new LicenseVerificationResult(false, "Could not read the saved license.", null);
        }
    }

    /// <summary>Validates a key and, if valid, writes it to disk. The stored key is
    /// re-verified on every load by LoadAndVerifyStoredLicense, so tampering with the file is
    /// caught on the next run.</summary>
    public LicenseVerificationResult ActivateKey(string licenseKey)
    {
        var result = VerifyKey(licenseKey);
        if (!result.IsValid) return result;

        // GetFullPath lets a bare file name resolve to a real folder.
        var folder = Path.GetDirectoryName(Path.GetFullPath(_licenseFilePath))!;
        Directory.CreateDirectory(folder);

        // Write to a temp file, then replace: a crash mid-write can no longer leave
        // a truncated key on disk. File.Move with overwrite:true is a rename on the same volume.
        var temp = _licenseFilePath + "." + Guid.NewGuid().ToString("N");
        try
        {
            // The temp file sits beside the target, so the move stays on one volume. The key is
            // stored trimmed, and the loader trims again.
            File.WriteAllText(temp, licenseKey.Trim(), Encoding.UTF8);
            File.Move(temp, _licenseFilePath, overwrite: true);
        }
        finally
        {
            File.Delete(temp); // no-op if the move succeeded
        }

        return result;
    }

    public void Deactivate()
    {
        if (File.Exists(_licenseFilePath))
            File.Delete(_licenseFilePath);
    }

    /// <summary>Verify a key offline (no persistence).</summary>
    public LicenseVerificationResult VerifyKey(string? licenseKey)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
            return new LicenseVerificationResult(false, "License key is empty.", null);

        var trimmed = licenseKey.Trim();
        // The prefix check ignores case, so "vpdf-" is accepted; the slice drops exactly those 5
        // characters.
        if (!trimmed.StartsWith("VPDF-", StringComparison.OrdinalIgnoreCase))
            return new LicenseVerificationResult(false, "Invalid key prefix (expected 'VPDF-').", null);

        // The base64url alphabet has no '.', so exactly one dot separates payload from signature.
        var parts = trimmed[5..].Split('.');
        if (parts.Length != 2)
            return new LicenseVerificationResult(false, "Malformed license key format.", null);

        try
        {
            var payloadBytes = Base64UrlDecode(parts[0]);
            var signatureBytes = Base64UrlDecode(parts[1]);

            using var ecdsa = ECDsa.Create();
            // The signature is checked before any JSON parsing, so unsigned bytes never reach the
            // deserializer. VerifyData and SignData both use the default IEEE P1363 format (64
            // bytes for P-256).
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(_publicKeySpkiBase64), out _);
            if (!ecdsa.VerifyData(payloadBytes, signatureBytes, HashAlgorithmName.SHA256))
                return new LicenseVerificationResult(false, "Cryptographic signature verification failed.", null);

            // The exact signed bytes are parsed, so JSON formatting differences cannot break
            // verification.
            LicensePayload? payload = JsonSerializer.Deserialize<LicensePayload>(Encoding.UTF8.GetString(payloadBytes));
            if (payload is null || string.IsNullOrWhiteSpace(payload.Licensee))
                return new LicenseVerificationResult(false, "Invalid license payload.", null);

            // Machine binding: only keys signed for this PC's Computer code activate. Skipped
            // when a custom public key is supplied.
            if (_publicKeySpkiBase64 == DefaultPublicKeySpkiBase64)
            {
                var code = ComputerCode();
                // An empty Computer is rejected, so an unbound key never activates under the
                // default key.
                if (string.IsNullOrEmpty(payload.Computer) || payload.Computer != code)
                    return new LicenseVerificationResult(false, "This license belongs to a different PC.", null);
            }

            // Expired keys still return the payload so the caller can show who it belonged to.
            if (payload.ExpiresUtc is { } exp && DateTime.UtcNow > exp)
                return new LicenseVerificationResult(false, $"License expired on {exp:yyyy-MM-dd}.", payload);

            var expiryLabel = payload.ExpiresUtc is null ? "Perpetual" : $"Valid until {payload.ExpiresUtc.Value:yyyy-MM-dd}";
            return new LicenseVerificationResult(true, $"Licensed to {payload.Licensee} ({payload.Tier} · {expiryLabel})", payload);
        }
        catch (Exception ex)
        {
            // Bad base64, a bad SPKI key or bad JSON all end here as an invalid result.
            return new LicenseVerificationResult(false, "License verification error: " + ex.Message, null);
        }
    }

    /// <summary>PRIVATE-side issuing helper used by VaultPDF.LicenseTool (never called by the app).</summary>
    public static string IssueSignedKey(string privateKeyPkcs8Base64, LicensePayload payload)
    {
        // These bytes are both embedded and signed, so the verifier sees exactly what was signed.
        var jsonBytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload));
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKeyPkcs8Base64), out _);
        var signatureBytes = ecdsa.SignData(jsonBytes, HashAlgorithmName.SHA256);
        return "VPDF-" + Base64UrlEncode(jsonBytes) + "." + Base64UrlEncode(signatureBytes);
    }

    /// <summary>Generate a fresh ECDSA P-256 keypair; PUBLIC is SPKI base64, PRIVATE is PKCS#8 base64.</summary>
    public static (string publicSpkiBase64, string privatePkcs8Base64) GenerateKeyPair()
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo()),
                Convert.ToBase64String(ecdsa.ExportPkcs8PrivateKey()));
    }

    /// <summary>
    /// Padding is stripped; Base64UrlDecode restores it from the length.
    /// </summary>
    private static string Base64UrlEncode(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] Base64UrlDecode(string text)
    {
        var padded = text.Replace('-', '+').Replace('_', '/');
        // A 64-byte signature encodes to 88 characters ending "==", or 86 once stripped; 86 % 4 =
        // 2, so "==" is appended. A remainder of 1 is never valid, and FromBase64String throws.
        switch (padded.Length % 4)
        {
            case 2: padded += "=="; break;
            case 3: padded += "="; break;
        }
        return Convert.FromBase64String(padded);
    }
}
