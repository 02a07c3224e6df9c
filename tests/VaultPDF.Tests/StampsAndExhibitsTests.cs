/*
 * Tests for exhibit labels, stamping, and building a master exhibit packet. The stamp tests read
 * the output text to see which pages carry the watermark and which carry the exhibit sticker. The
 * packet test also reads the bookmarks with PdfPig, to check that each exhibit starts on the page
 * the index reports.
 */
using VaultPDF.Services;

namespace VaultPDF.Tests;

public class StampsAndExhibitsTests
{
    /// <summary>
    /// Alphabetical tokens run from A to Z and then use two letters, so 27 gives AA and 28 gives
    /// AB. Numeric mode prints the number as it is, and 0 has no letter, so it falls back to its
    /// digits.
    /// </summary>
    [Theory]
    [InlineData(1, true, "A")]
    [InlineData(26, true, "Z")]
    [InlineData(27, true, "AA")]
    [InlineData(28, true, "AB")]
    [InlineData(27, false, "27")]
    [InlineData(0, true, "0")]
    public void ExhibitTokens(int number, bool alphabetical, string expected) =>
        Assert.Equal(expected, WatermarkStampService.FormatExhibitToken(number, alphabetical));

    [Fact]
    public void StickerOnFirstPageOnlyAndWatermarkOnEvery()
    {
        using var dir = new TempDir();
        var input = TestPdf.Make(dir["in.pdf"], ["Page one"], ["Page two"]);

        // Both pages count as stamped because the watermark goes on each of them, though the
        // sticker lands only on the first.
        var result = new WatermarkStampService().ApplyStamps(input, dir["out.pdf"],
            new WatermarkStampSettings { WatermarkText = "DRAFT", EnableExhibitSticker = true, ExhibitFirstPageOnly = true }, 1);

        Assert.Equal(("EXHIBIT A", 2), (result.ExhibitLabelApplied, result.PagesStamped));
        var text = TestPdf.Text(dir["out.pdf"]);
        Assert.Contains("EXHIBIT A", text[0]);
        Assert.DoesNotContain("EXHIBIT", text[1]);
        Assert.All(text, t => Assert.Contains("DRAFT", t));
    }

    [Fact]
    public void LabelHonoursStartIndexAndIsEmptyWithoutStickers()
    {
        using var dir = new TempDir();
        var input = TestPdf.Make(dir["in.pdf"], ["Page one"]);
        var stamps = new WatermarkStampService();

        // StartExhibitIndex 5 with argument 2 gives the label F. With stickers off, the label is
        // empty and no EXHIBIT text is drawn.
        var offset = stamps.ApplyStamps(input, dir["a.pdf"],
            new WatermarkStampSettings { EnableExhibitSticker = true, StartExhibitIndex = 5 }, 2);
        var off = stamps.ApplyStamps(input, dir["b.pdf"], new WatermarkStampSettings { EnableExhibitSticker = false }, 2);

        Assert.Equal(("EXHIBIT F", ""), (offset.ExhibitLabelApplied, off.ExhibitLabelApplied));
        Assert.DoesNotContain("EXHIBIT", TestPdf.Text(dir["b.pdf"])[0]);
    }

    [Fact]
    public void PacketHasCoverExhibitsAndABookmarkPerExhibit()
    {
        using var dir = new TempDir();
        var a = TestPdf.Make(dir["a.pdf"], ["A1"], ["A2"]);
        var b = TestPdf.Make(dir["b.pdf"], ["B1"], ["B2"], ["B3"]);

        // The second exhibit has an empty range text, which its bookmark below leaves out.
        var packet = new ExhibitIndexService().BuildMasterExhibitPacket([(a, "DISC-1 – DISC-2"), (b, "")], dir["out"], "Smith v. Jones");

        // The packet has six pages: one cover plus 2 and 3 exhibit pages. The cover takes page 1,
        // so A starts at page 2 and B at 2 + 2 = 4.
        Assert.Equal((2, 6), (packet.ExhibitCount, packet.TotalPagesInPacket));
        Assert.Equal(["EXHIBIT A a.pdf 2 2", "EXHIBIT B b.pdf 3 4"],
            packet.Entries.Select(e => $"{e.ExhibitLabel} {e.FileName} {e.PageCount} {e.MasterStartPage}"));
        // After the cover, the exhibit pages follow in input order with their text intact.
        Assert.Equal(["A1", "A2", "B1", "B2", "B3"], TestPdf.Text(packet.OutputPdfPath).Skip(1));
        using var doc = UglyToad.PdfPig.PdfDocument.Open(packet.OutputPdfPath);
        Assert.True(doc.TryGetBookmarks(out var bookmarks));
        // The cover gets its own bookmark, and each exhibit title shows its range text in
        // parentheses only when that text is not empty.
        Assert.Equal(
            ["1 Exhibit Index (Cover Sheet)", "2 EXHIBIT A — a.pdf (DISC-1 – DISC-2)", "4 EXHIBIT B — b.pdf"],
            bookmarks.GetNodes().OfType<UglyToad.PdfPig.Outline.DocumentBookmarkNode>().Select(n => $"{n.PageNumber} {n.Title}"));
    }
}
