using System;
using VaultPDF.Models;

namespace VaultPDF;

/// <summary>Immutable memory structure capturing state retention backups.</summary>
public sealed record RedactionSnapshot(Guid Id, int PageNumber, PiiCategory Category, DetectionSource Source, NormalizedRect Bounds, string? MatchedText, string? MaskedPreview, string? ReasonCode, bool IsEnabled, string? LabelOverride);
