/*
 * Immutable record of one processed item, built with init-only properties; every string defaults
 * to empty instead of null, so readers never need null checks on them.
 */
using System;
using System.Text.Json.Serialization;


namespace VaultPDF.Models;

public sealed class AuditLogEntry
{
    /// <summary>
    /// Taken in UTC when the object is constructed, unless an object initializer supplies a value.
    /// </summary>
    public DateTime TimestampUtc { get; init; } = DateTime.UtcNow;
    public string FileName { get; init; } = string.Empty;
    public string Action { get; init; } = string.Empty;
    public string Category { get; init; } = string.Empty;
    public string ReasonCode { get; init; } = string.Empty;
    public string MaskedPreview { get; init; } = string.Empty;
    public string DetectionSource { get; init; } = string.Empty;
    public int PageNumber { get; init; }
    public bool IsPartialLast4 { get; init; }
    public string BatesRange { get; init; } = string.Empty;
    public string OutputPath { get; init; } = string.Empty;
}
