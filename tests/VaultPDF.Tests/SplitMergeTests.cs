/*
 * Tests for splitting and merging, run on PDFs where each page carries one identifying line. Pages
 * reads that identity as the last character of each page's extracted text, so "Page 3" reads as 3
 * and "Alpha A" as A. This works only while each marker is a single character. The split theory
 * passes one settings object that holds every mode's options, and Mode decides which of them
 * apply.
 */
using VaultPDF.Models;
using VaultPDF.Services;

namespace VaultPDF.Tests;

public class SplitMergeTests
{
    private static readonly PdfSplitMergeService Splitter = new();

    private static string FivePages(TempDir dir) =>
        TestPdf.Make(dir["doc.pdf"], ["Page 1"], ["Page 2"], ["Page 3"], ["Page 4"], ["Page 5"]);

    private static string Pages(string path) => string.Join(",", TestPdf.Text(path).Select(t => t[^1]));

    [Theory]
    [InlineData(SplitMode.EveryNPages, "doc_part01_p1-2.pdf:1,2 doc_part02_p3-4.pdf:3,4 doc_part03_p5-5.pdf:5", 5)]
    [InlineData(SplitMode.CustomRanges, "doc_split01_p3-1.pdf:3,2,1 doc_split02_p4-5.pdf:4,5", 5)]
    [InlineData(SplitMode.ExtractPages, "doc_extracted.pdf:1,2,3", 3)]
    public void SplitWritesEachPartWithItsPages(SplitMode mode, string expected, int pagesWritten)
    {
        using var dir = new TempDir();
        var settings = new SplitSettings
        {
            Mode = mode, EveryNPages = 2, RangesExpression = "3-1, 4-end", ExtractPagesExpression = "3, 1-2, 2",
        };

        // With EveryNPages 2, five pages split into parts of 2, 2 and 1 pages. The range 3-1 runs
        // backwards and 4-end stops at page 5. Extraction turns 3, 1-2, 2 into the distinct pages
        // 1,2,3 in document order, so three pages are written.
        var result = Splitter.SplitDocument(FivePages(dir), dir["out"], settings);

        Assert.Equal(expected, string.Join(" ", result.OutputPaths.Select(p => $"{Path.GetFileName(p)}:{Pages(p)}")));
        Assert.Equal(pagesWritten, result.TotalPagesWritten);
    }

    /// <summary>
    /// These cases run against 10 pages. Reversed ranges count down, and END or a missing end means
    /// page 10. Range ends outside 1..10 are clamped, and a non-numeric start becomes 1. Single
    /// numbers out of range, words and blanks yield no group. Commas and semicolons both separate
    /// groups.
    /// </summary>
    [Theory]
    [InlineData("2-4", "2,3,4")]
    [InlineData("5-3", "5,4,3")]
    [InlineData("8-END; 9-", "8,9,10|9,10")]
    [InlineData("0-99", "1,2,3,4,5,6,7,8,9,10")]
    [InlineData("x-2, 7", "1,2|7")]
    [InlineData("11, abc, 0, ,", "")]
    public void ParseRangeGroupsRules(string expression, string expected) =>
        Assert.Equal(expected, string.Join("|",
            PdfSplitMergeService.ParseRangeGroups(expression, 10).Select(g => string.Join(",", g))));

    [Fact]
    public void MergeKeepsInputOrderAndAddsPdfExtension()
    {
        using var dir = new TempDir();
        var a = TestPdf.Make(dir["a.pdf"], ["Alpha A"]);
        var b = TestPdf.Make(dir["b.pdf"], ["Beta 1"], ["Beta 2"]);

        // The name is trimmed and given .pdf. The inputs merge in list order, so b's two pages
        // come before a's page.
        var result = Splitter.MergeDocuments([b, a], dir["out"], " Combined ");

        Assert.Equal(Path.Combine(dir["out"], "Combined.pdf"), result.OutputPaths.Single());
        Assert.Equal("1,2,A", Pages(result.OutputPaths[0]));
        Assert.Equal(3, result.TotalPagesWritten);
    }

    [Fact]
    public void SeparatorSheetCarriesADefaultKeyword()
    {
        using var dir = new TempDir();
        // The sep folder does not exist in the fresh temp folder, so the generator has to create
        // it before writing.
        var text = TestPdf.Text(Splitter.GeneratePrintableSeparatorSheetPdf(dir["sep/sheet.pdf"])).Single();

        Assert.Contains("---SPLIT---", text);
        // At least one of the default comma-separated keywords, trimmed, must appear on the sheet.
        Assert.Contains(new SplitSettings().SeparatorKeywords.Split(','), k => text.Contains(k.Trim()));
    }
}
