/*
 * Defines two immutable positional records: one holds a single file's before and after SHA-256
 * strings, page and redaction counts, breakdown text and scrub flag; the other holds run totals, a
 * certificate path and hash, plus the per-file records.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace VaultPDF.Services;

// Data carriers

public sealed record FileForensicAuditRecord(
    string FileName,
    string OriginalSha256,
    string RedactedSha256,
    int    PageCount,
    int    RedactionsApplied,
    string CategoryBreakdown,
    string BatesRange,
    int    LeakedTokensDetected,
    bool   MetadataScrubbed);

/// <summary>
/// Records is a mutable List, so record value equality compares it by reference, not by its
/// contents.
/// </summary>
public sealed record ForensicCertificateResult(
    string                       CertificatePdfPath,
    int                          FilesAudited,
    int                          TotalRedactionsBurned,
    int                          TotalLeakedTokens,
    string                       CertificateSha256,
    List<FileForensicAuditRecord> Records);
