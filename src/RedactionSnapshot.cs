using System;
using VaultPDF.Models;

namespace VaultPDF;

/// <summary>The saved state of one redaction item, kept on the undo and redo stacks.</summary>
public sealed record RedactionSnapshot(Guid Id, int PageNumber, PiiCategory Category, DetectionSource Source, NormalizedRect Bounds, string? MatchedText, string? MaskedPreview, string? ReasonCode, bool IsEnabled, string? LabelOverride);
