/*
 * Carries the detections found by a PII scan, the page count, and an OCR-fallback flag.
 */
using VaultPDF.Models;

namespace VaultPDF.Services;

public sealed record PiiScanResult(List<RedactionItem> Detections, int PageCount, bool UsedOcrFallback);
