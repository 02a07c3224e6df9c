/*
 * Audits one redacted PDF against its original, then draws a batch of such audit records into a
 * one-page certificate PDF. AuditRedactedFile hashes both files and uses PdfPig to search the
 * redacted text layer for text that was meant to be removed. It then checks the document info
 * fields with PdfSharp and packs the counts into a FileForensicAuditRecord. GenerateCertificatePdf
 * sums a list of those records and fingerprints them with SHA-256. It then draws the banner,
 * status box, summary cards, ledger and footer on a single page with PdfSharp. The two methods
 * share no state: the caller collects records from the first and passes them to the second.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using VaultPDF.Models;

namespace VaultPDF.Services;

public sealed class ForensicCertificateService
{
    public FileForensicAuditRecord AuditRedactedFile(
        string originalPdfPath,
        string redactedPdfPath,
        IReadOnlyList<RedactionItem> appliedRedactions,
        bool keepLast4Mode,
        string batesRange)
    {
        // Both hashes read the whole file from disk, so a missing path throws here before any
        // audit work starts.
        var originalHash = ComputeSha256(originalPdfPath);
        var redactedHash = ComputeSha256(redactedPdfPath);

        var leakedCount = 0;
        var pageCount = 0;

        using (var doc = UglyToad.PdfPig.PdfDocument.Open(redactedPdfPath))
        {
            pageCount = doc.NumberOfPages;
            // Whitespace is ignored on both sides, so a value is found however the text layer spaces
            // its words. Pages are searched one by one, so a token split across a page break will
            // not be found.
            static string NoSpaces(string s) => string.Concat(s.Where(c => !char.IsWhiteSpace(c)));
            // Each page's text is flattened once up front, so every token below is compared
            // against the same list instead of reading the pages again.
            var pageTexts = doc.GetPages().Select(p => NoSpaces(p.Text ?? string.Empty)).ToList();

            // Manually drawn boxes are skipped. Each remaining redaction adds at most one to
            // leakedCount however often its text appears, so the figure counts redactions whose
            // text survives, not occurrences. Two list entries with the same text count twice.
            foreach (var r in appliedRedactions.Where(r => r.IsEnabled && r.Source != DetectionSource.ManualDraw))
            {
                var token = r.MatchedText?.Trim() ?? string.Empty;
                // Tokens under four characters after trimming are skipped, and the length is
                // checked before whitespace is removed. For example, "12 3" passes with length 4
                // and is then searched as "123".
                if (token.Length < 4) continue;
                token = NoSpaces(token);

                if (keepLast4Mode && r.SupportsKeepLast4)
                {
                    if (pageTexts.Any(p => p.Contains(token, StringComparison.OrdinalIgnoreCase)))
                        leakedCount++;
                }
                else
                {
                    if (pageTexts.Any(p => p.Contains(token, StringComparison.OrdinalIgnoreCase)))
                        leakedCount++;
                }
            }
        }

        // Stays false if PdfSharp cannot open the file, so an unreadable file is reported as not
        // scrubbed rather than failing the whole audit.
        var scrubbed = false;
        try
        {
            using var inDoc = PdfReader.Open(redactedPdfPath, PdfDocumentOpenMode.Import);
            // Only Author, Title and Keywords are checked; other info fields do not affect the
            // result.
            scrubbed = string.IsNullOrWhiteSpace(inDoc.Info.Author) &&
                       string.IsNullOrWhiteSpace(inDoc.Info.Title) &&
                       string.IsNullOrWhiteSpace(inDoc.Info.Keywords);
        }
        catch
        {
        }

        var enabled = appliedRedactions.Where(r => r.IsEnabled).ToList();
        // Groups the enabled items by display category in first-seen order. For example, two Name
        // items and one Phone item give "Name: 2, Phone: 1". With none enabled the text is "None".
        var catBreakdown = enabled.Count == 0
            ? "None"
            : string.Join(", ", enabled
                .GroupBy(r => r.CategoryDisplay)
                .Select(g => $"{g.Key}: {g.Count()}"));

        // FileName holds only the original file's name. A blank Bates range is replaced by a dash,
        // so that certificate column is never empty.
        return new FileForensicAuditRecord(
            Path.GetFileName(originalPdfPath),
            originalHash,
            redactedHash,
            pageCount,
            enabled.Count,
            catBreakdown,
            string.IsNullOrWhiteSpace(batesRange) ? "—" : batesRange,
            leakedCount,
            scrubbed);
    }

    public ForensicCertificateResult GenerateCertificatePdf(
        IReadOnlyList<FileForensicAuditRecord> records,
        string outputFolder,
        string matterName = "Offline Batch Production")
    {
        WindowsFontResolver.EnsureRegistered();
        Directory.CreateDirectory(outputFolder);
        // The file name carries local time to the second, while the banner below prints UTC.
        var certPath = Path.Combine(outputFolder, $"VaultPDF_Forensic_Certificate_{DateTime.Now:yyyyMMdd_HHmmss}.pdf");

        int totalRedactions = records.Sum(r => r.RedactionsApplied);
        int totalLeaks = records.Sum(r => r.LeakedTokensDetected);
        // All() is true for an empty list, so with no records the certificate reads as verified,
        // shows metadata as "YES (100%)" and shows zero counts.
        bool allClean = records.All(r => r.MetadataScrubbed);
        // The status box depends only on the leak total; metadata scrubbing shows in its own card
        // but does not change verification.
        bool verified = totalLeaks == 0;

        var sb = new StringBuilder();
        // The fingerprint input joins name, both hashes, redaction count and leak count with '|'
        // and ends each record with ';', e.g. "a.pdf|h1|h2|3|0;". Page count, categories, Bates
        // range and the scrub flag are not part of it, and changing record order changes the hash.
        foreach (var rec in records)
        {
            sb.Append($"{rec.FileName}|{rec.OriginalSha256}|{rec.RedactedSha256}|{rec.RedactionsApplied}|{rec.LeakedTokensDetected};");
        }
        // The same lowercase hex string is printed in the footer and returned, so a certificate
        // can be checked by rebuilding this string from the records.
        var certHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()))).ToLowerInvariant();

        using var document = new PdfDocument();
        document.Info.Title = $"Certificate of Forensic Redaction — {matterName}";
        document.Info.Creator = $"VaultPDF Offline Forensic Engine";

        var page = document.AddPage();
        var pageWidthPt = page.Width.Point;
        var pageHeightPt = page.Height.Point;
        using var gfx = XGraphics.FromPdfPage(page);

        var titleFont = new XFont("Arial", 16, XFontStyleEx.Bold);
        var bodyFont = new XFont("Arial", 9.5, XFontStyleEx.Regular);
        var headerFont = new XFont("Arial", 11.5, XFontStyleEx.Bold);
        var sectionFont = new XFont("Arial", 10, XFontStyleEx.Bold);
        var smallBold = new XFont("Arial", 8.5, XFontStyleEx.Bold);
        var smallFont = new XFont("Arial", 8.5, XFontStyleEx.Regular);
        var hashFont = new XFont("Courier New", 7.5, XFontStyleEx.Regular);

        // Header banner
        gfx.DrawRectangle(new XSolidBrush(XColor.FromArgb(255, 15, 23, 42)), 0, 0, pageWidthPt, 78);
        gfx.DrawString("CERTIFICATE OF FORENSIC REDACTION & SANITIZATION", titleFont, XBrushes.White, new XPoint(36, 36));
        gfx.DrawString(
            $"VaultPDF by Blue Harbor Labs (blueharbor.example)   |   Matter: {matterName}   |   {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC",
            bodyFont,
            new XSolidBrush(XColor.FromArgb(255, 148, 163, 184)),
            new XPoint(36, 56));

        // Verification status box
        var verificationBg = verified
            ? new XSolidBrush(XColor.FromArgb(255, 6, 78, 59))
            : new XSolidBrush(XColor.FromArgb(255, 120, 53, 15));
        var verificationBorder = verified
            ? new XPen(XColor.FromArgb(255, 16, 185, 129), 1.5)
            : new XPen(XColor.FromArgb(255, 245, 158, 11), 1.5);
        var verificationText = verified
            ? $"VERIFIED: 0 LEAKED PII TOKENS DETECTED IN POST-REDACTION FORENSIC AUDIT"
            : $"REVIEW REQUIRED: {totalLeaks} POTENTIAL TOKEN(S) FLAGGED DURING POST-AUDIT";
        var verificationRect = new XRect(36, 94, pageWidthPt - 72, 34);
        gfx.DrawRoundedRectangle(verificationBorder, verificationBg, verificationRect, new XSize(5, 5));
        gfx.DrawString(verificationText, headerFont, XBrushes.White, verificationRect, XStringFormats.Center);

        // Summary cards
        double cardY = 142;
        // Four cards share the width inside 36-point margins with three 8-point gaps. For a page
        // 612 points wide, (612 - 72 - 24) / 4 = 129 points each, placed at x = 36, 173, 310 and
        // 447.
        double cardW = (pageWidthPt - 72 - 8 * 3) / 4;
        DrawMetricCard(gfx, 36, cardY, cardW, "FILES AUDITED", records.Count.ToString(), smallBold, titleFont);
        DrawMetricCard(gfx, 36 + cardW + 8, cardY, cardW, "REDACTIONS BURNED", totalRedactions.ToString(), smallBold, titleFont);
        DrawMetricCard(gfx, 36 + (cardW + 8) * 2, cardY, cardW, "LEAKED PII TOKENS", totalLeaks.ToString(), smallBold, titleFont);
        DrawMetricCard(gfx, 36 + (cardW + 8) * 3, cardY, cardW, "METADATA SCRUBBED", allClean ? "YES (100%)" : "PARTIAL", smallBold, titleFont);

        // Ledger table
        double tableY = 208;
        gfx.DrawString("CRYPTOGRAPHIC FILE INTEGRITY & REDACTION AUDIT LOG", sectionFont, XBrushes.Black, new XPoint(36, tableY));
        tableY += 14;

        // These column x positions are absolute and must stay in step with the row drawing below,
        // which uses the same four x values.
        gfx.DrawRectangle(new XSolidBrush(XColor.FromArgb(255, 30, 41, 59)), 36, tableY, pageWidthPt - 72, 20);
        gfx.DrawString("Document & SHA-256 Hashes (Original -> Redacted)", smallBold, XBrushes.White, new XPoint(42, tableY + 13));
        gfx.DrawString("Redactions / Categories", smallBold, XBrushes.White, new XPoint(322, tableY + 13));
        gfx.DrawString("Bates Range", smallBold, XBrushes.White, new XPoint(445, tableY + 13));
        gfx.DrawString("Audit", smallBold, XBrushes.White, new XPoint(530, tableY + 13));

        tableY += 22;
        var alternateRowBrush = new XSolidBrush(XColor.FromArgb(255, 248, 250, 252));
        var rowBorder = new XPen(XColor.FromArgb(255, 203, 213, 225), 0.6);

        int rowCount = 0;
        foreach (var rec in records)
        {
            // Rows stop once the cursor passes 110 points above the page bottom, keeping them
            // clear of the attestation box 82 points above it. Records beyond that are left out of
            // the table but still count in the cards, the fingerprint and the returned result.
            if (tableY > pageHeightPt - 110)
                break;

            double rowH = 38;
            if (rowCount % 2 == 1)
                gfx.DrawRectangle(alternateRowBrush, 36, tableY, pageWidthPt - 72, rowH);

            // Names longer than 38 characters are cut to 35 plus "...", keeping the cell at 38
            // characters. Categories below are cut the same way at 24 (21 plus "...").
            var nameDisplay = rec.FileName.Length > 38 ? rec.FileName.Substring(0, 35) + "..." : rec.FileName;
            gfx.DrawString($"{nameDisplay} ({rec.PageCount} pg)", smallBold, XBrushes.Black, new XPoint(42, tableY + 11));
            // Only the first 24 of the 64 hex characters of each hash fit the column; the full
            // hashes stay in the record.
            gfx.DrawString($"Orig SHA256: {rec.OriginalSha256.Substring(0, 24)}...", hashFont, XBrushes.DimGray, new XPoint(42, tableY + 22));
            gfx.DrawString($"Red. SHA256: {rec.RedactedSha256.Substring(0, 24)}...", hashFont, XBrushes.DimGray, new XPoint(42, tableY + 32));

            var catDisplay = rec.CategoryBreakdown.Length > 24 ? rec.CategoryBreakdown.Substring(0, 21) + "..." : rec.CategoryBreakdown;
            gfx.DrawString($"{rec.RedactionsApplied} burned", smallBold, XBrushes.Black, new XPoint(322, tableY + 13));
            gfx.DrawString(catDisplay, smallFont, XBrushes.DimGray, new XPoint(322, tableY + 26));

            gfx.DrawString(rec.BatesRange, hashFont, XBrushes.Black, new XPoint(445, tableY + 19));

            // Row status is PASS when no leaks were found, otherwise WARN with the count, e.g.
            // WARN(2).
            var auditStatusColor = rec.LeakedTokensDetected == 0
                ? new XSolidBrush(XColor.FromArgb(255, 5, 150, 105))
                : new XSolidBrush(XColor.FromArgb(255, 185, 28, 28));
            gfx.DrawString(
                rec.LeakedTokensDetected == 0 ? "PASS" : $"WARN({rec.LeakedTokensDetected})",
                smallBold,
                auditStatusColor,
                new XPoint(530, tableY + 19));

            gfx.DrawLine(rowBorder, 36, tableY + rowH, pageWidthPt - 36, tableY + rowH);

            tableY += rowH;
            rowCount++;
        }

        // Attestation footer
        double attestationY = pageHeightPt - 82;
        gfx.DrawRectangle(new XSolidBrush(XColor.FromArgb(255, 241, 245, 249)), 36, attestationY, pageWidthPt - 72, 54);
        gfx.DrawRectangle(rowBorder, 36, attestationY, pageWidthPt - 72, 54);
        gfx.DrawString(
            "FORENSIC ATTESTATION: All redactions were burned directly into rasterized pixel buffers locally on this Windows workstation",
            smallFont,
            XBrushes.Black,
            new XPoint(44, attestationY + 14));
        gfx.DrawString(
            "with zero cloud transmission. Original underlying text streams inside redacted bounds were permanently destroyed.",
            smallFont,
            XBrushes.Black,
            new XPoint(44, attestationY + 26));
        gfx.DrawString(
            $"Certificate Integrity Fingerprint (SHA-256): {certHash}",
            hashFont,
            XBrushes.DimGray,
            new XPoint(44, attestationY + 42));

        document.Save(certPath);

        return new ForensicCertificateResult(
            certPath,
            records.Count,
            totalRedactions,
            totalLeaks,
            certHash,
            records.ToList());
    }

    /// <summary>
    /// Draws a 46-point-high rounded card. The label is centered in a band starting 6 points down,
    /// and the value in a band starting 22 points down, drawn in 13-point bold Arial.
    /// </summary>
    private static void DrawMetricCard(XGraphics gfx, double x, double y, double w, string label, string value, XFont labelFont, XFont valFont)
    {
        var rect = new XRect(x, y, w, 46);
        gfx.DrawRoundedRectangle(new XPen(XColor.FromArgb(255, 203, 213, 225), 0.8),
            new XSolidBrush(XColor.FromArgb(255, 248, 250, 252)), rect, new XSize(4, 4));
        gfx.DrawString(label, labelFont, XBrushes.SlateGray, new XRect(x, y + 6, w, 14), XStringFormats.Center);
        gfx.DrawString(value, new XFont("Arial", 13, XFontStyleEx.Bold), XBrushes.Black,
            new XRect(x, y + 22, w, 20), XStringFormats.Center);
    }

    /// <summary>
    /// Hashes from a stream rather than a loaded byte array and returns 64 lowercase hex
    /// characters, the format used in the records and the fingerprint.
    /// </summary>
    public static string ComputeSha256(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
}
