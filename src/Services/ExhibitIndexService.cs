/*
 * Builds a PDF whose first page is an index table of the given source PDFs, and optionally appends
 * every page of those sources after it. A first pass opens each source only to count its pages,
 * then assigns its label and its start page in the packet. The packet is then created with the
 * cover drawn and bookmarked. In merge mode each source is opened again and imported with its own
 * bookmark. The file is saved under a timestamped name in the output folder, and the entries are
 * returned to the caller.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace VaultPDF.Services;

public sealed record ExhibitIndexEntry(
    string ExhibitLabel,
    string FileName,
    string FilePath,
    int PageCount,
    string BatesRange,
    int MasterStartPage);

public sealed record ExhibitPacketResult(
    string OutputPdfPath,
    int ExhibitCount,
    int TotalPagesInPacket,
    List<ExhibitIndexEntry> Entries);

/// <summary>
/// Offline exhibit packet builder: draws an index cover sheet (navy header bar,
/// zebra-striped table with Exhibit/Filename/Pages/Bates/Packet Pg columns) and,
/// optionally, merges the source PDFs behind it with one outline entry per document.
/// </summary>
public sealed class ExhibitIndexService
{
    public ExhibitPacketResult BuildMasterExhibitPacket(
        IReadOnlyList<(string FilePath, string BatesRange)> documents,
        string outputFolder,
        string matterTitle,
        string exhibitPrefix = "EXHIBIT ",
        bool alphabetical = true,
        bool mergeIntoMasterPacket = true)
    {
        WindowsFontResolver.EnsureRegistered();
        Directory.CreateDirectory(outputFolder);

        var entries = new List<ExhibitIndexEntry>();
        // The start pages below depend on the cover being exactly one page. Sources of 3 and 5
        // pages get start pages 2 and 5.
        int runningMasterPage = 2; // page 1 is the cover sheet

        // 1) Compute exhibit labels + start pages.
        for (int i = 0; i < documents.Count; i++)
        {
            (string filePath, string batesRange) = documents[i];
            int pageCount;
            using (PdfDocument doc = PdfReader.Open(filePath, PdfDocumentOpenMode.Import))
                pageCount = doc.PageCount;

            // The exhibit number passed for formatting is one-based.
            string exhibitLabel = exhibitPrefix + WatermarkStampService.FormatExhibitToken(i + 1, alphabetical);
            entries.Add(new ExhibitIndexEntry(
                exhibitLabel,
                Path.GetFileName(filePath),
                filePath,
                pageCount,
                string.IsNullOrWhiteSpace(batesRange) ? "—" : batesRange,
                runningMasterPage));

            runningMasterPage += pageCount;
        }

        // The filename differs by mode and carries a timestamp down to the second.
        string fileName = mergeIntoMasterPacket
            ? $"Master_Exhibit_Packet_{DateTime.Now:yyyyMMdd_HHmmss}.pdf"
            : $"Exhibit_Index_CoverSheet_{DateTime.Now:yyyyMMdd_HHmmss}.pdf";

        string outputPath = Path.Combine(outputFolder, fileName);

        using PdfDocument packetDoc = new();
        packetDoc.Info.Title = matterTitle + " — Exhibit Index";
        packetDoc.Info.Creator = "VaultPDF Offline Exhibit Indexer";

        // 2) Cover page.
        PdfPage coverPage = packetDoc.AddPage();
        DrawExhibitIndexCoverPage(coverPage, matterTitle, entries, mergeIntoMasterPacket);
        packetDoc.Outlines.Add("Exhibit Index (Cover Sheet)", coverPage, true, PdfOutlineStyle.Bold);

        // 3) Merge source PDFs when full master packet requested.
        if (mergeIntoMasterPacket)
        {
            foreach (var entry in entries)
            {
                using PdfDocument srcDoc = PdfReader.Open(entry.FilePath, PdfDocumentOpenMode.Import);
                // Tracks the first imported page of each source so its bookmark points there. A
                // source with zero pages gets no bookmark but keeps its row on the cover.
                PdfPage? first = null;
                for (int p = 0; p < srcDoc.PageCount; p++)
                {
                    PdfPage added = packetDoc.AddPage(srcDoc.Pages[p]);
                    first ??= added;
                }

                if (first != null)
                {
                    string bookmarkTitle = entry.BatesRange == "—" ? $"{entry.ExhibitLabel} — {entry.FileName}" : $"{entry.ExhibitLabel} — {entry.FileName} ({entry.BatesRange})";
                    packetDoc.Outlines.Add(bookmarkTitle, first, true);
                }
            }
        }

        // Counts the cover plus all merged pages, so cover-only mode gives 1.
        int total = packetDoc.PageCount;
        packetDoc.Save(outputPath);

        return new ExhibitPacketResult(outputPath, entries.Count, total, entries);
    }

    private static void DrawExhibitIndexCoverPage(
        PdfPage page, string matterTitle, List<ExhibitIndexEntry> entries, bool isMasterMerged)
    {
        double pw = page.Width.Point;
        double ph = page.Height.Point;

        using XGraphics gfx = XGraphics.FromPdfPage(page);
        var titleFont = new XFont("Arial", 18, XFontStyleEx.Bold);
        var subFont = new XFont("Arial", 10, XFontStyleEx.Regular);
        var headerFont = new XFont("Arial", 9, XFontStyleEx.Bold);
        var cellFont = new XFont("Arial", 9, XFontStyleEx.Regular);
        var batesFont = new XFont("Courier New", 8.5, XFontStyleEx.Bold);

        // Navy header bar
        gfx.DrawRectangle(new XSolidBrush(XColor.FromArgb(255, 15, 23, 42)), 0, 0, pw, 86);
        gfx.DrawString("INDEX OF EXHIBITS & PRODUCTION SUMMARY", titleFont, XBrushes.White, new XPoint(40, 38));
        // The totals cover every entry, including any rows cut off below.
        gfx.DrawString($"{matterTitle}   |   Date: {DateTime.Now:MMMM dd, yyyy}   |   Total Exhibits: {entries.Count}   |   Total Pages: {entries.Sum(e => e.PageCount)}",
            subFont, new XSolidBrush(XColor.FromArgb(255, 148, 163, 184)), new XPoint(40, 62));

        // The table begins under the 86-point header bar. Columns use fixed x offsets that the row
        // loop below repeats.
        double yCursor = 112;
        gfx.DrawRectangle(new XSolidBrush(XColor.FromArgb(255, 30, 58, 138)), 40, yCursor, pw - 80, 24);
        gfx.DrawString("Exhibit", headerFont, XBrushes.White, new XPoint(48, yCursor + 15));
        gfx.DrawString("Document Title / Filename", headerFont, XBrushes.White, new XPoint(128, yCursor + 15));
        gfx.DrawString("Pages", headerFont, XBrushes.White, new XPoint(378, yCursor + 15));
        gfx.DrawString("Bates Range", headerFont, XBrushes.White, new XPoint(425, yCursor + 15));
        if (isMasterMerged)
            gfx.DrawString("Packet Pg", headerFont, XBrushes.White, new XPoint(520, yCursor + 15));

        yCursor += 26;

        var stripeBrush = new XSolidBrush(XColor.FromArgb(255, 248, 250, 252));
        var linePen = new XPen(XColor.FromArgb(255, 203, 213, 225), 0.6);

        for (int i = 0; i < entries.Count; i++)
        {
            // The check runs before each row, so a row may start as low as ph − 70 and end 26
            // points further down. On a 792-point page that is at most 748, above the footer
            // baseline at 756.
            if (yCursor > ph - 70) break; // Stop at bottom of page 1 if too many

            var e = entries[i];
            double rowH = 26;
            // Shades every second row.
            if (i % 2 == 1)
                gfx.DrawRectangle(stripeBrush, 40, yCursor, pw - 80, rowH);

            gfx.DrawString(e.ExhibitLabel, headerFont, new XSolidBrush(XColor.FromArgb(255, 30, 58, 138)), new XPoint(48, yCursor + 16));
            // Names longer than 38 characters become their first 35 plus "...", which is 38 in
            // total.
            string fname = e.FileName.Length > 38 ? e.FileName.Substring(0, 35) + "..." : e.FileName;
            gfx.DrawString(fname, cellFont, XBrushes.Black, new XPoint(128, yCursor + 16));
            gfx.DrawString(e.PageCount.ToString(), cellFont, XBrushes.Black, new XPoint(385, yCursor + 16));
            gfx.DrawString(e.BatesRange, batesFont, XBrushes.Black, new XPoint(425, yCursor + 16));
            if (isMasterMerged)
                gfx.DrawString($"p. {e.MasterStartPage}", cellFont, XBrushes.DimGray, new XPoint(524, yCursor + 16));

            gfx.DrawLine(linePen, 40, yCursor + rowH, pw - 40, yCursor + rowH);
            yCursor += rowH;
        }

        gfx.DrawString("Generated 100% offline by VaultPDF. Open PDF Bookmarks / Outlines panel to jump directly to any Exhibit.",
            new XFont("Arial", 8.5, XFontStyleEx.Italic), XBrushes.SlateGray, new XPoint(40, ph - 36));
    }
}
