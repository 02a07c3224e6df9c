using VaultPDF.Models;
using VaultPDF.Services;

namespace VaultPDF.Tests;

public class PiiDetectionTests
{
    private static readonly PiiDetectionService Pii = new(new PdfRenderService(), new OfflineOcrService());

    private static async Task<List<RedactionItem>> Scan(TempDir dir, RedactionSettings settings, params string[][] pages)
    {
        settings.AutoOcrScannedPagesDuringScan = false;
        var result = await Pii.ScanDocumentAsync(TestPdf.Make(dir["scan.pdf"], pages), settings);
        Assert.Equal(pages.Length, result.PageCount);
        return result.Detections;
    }

    [Fact]
    public async Task EachDetectorFindsItsValueOnItsPage()
    {
        using var dir = new TempDir();
        var found = await Scan(dir, new RedactionSettings(),
            ["SSN: 123-45-6789", "EIN: 12-3456780", "Account Number: 884029104721",
             "Routing Number: 021000021", "Card: 4111 1111 1111 1111"],
            ["Phone: (555) 123-4567", "Email: jane.doe@example.com", "DOB: 04/12/1980"]);

        Assert.Equal(
        [
            "1 SSN 123-45-6789 ***-**-6789",
            "1 EIN 12-3456780 **-***6780",
            "1 BankAccount 884029104721 ACCT-***4721",
            "1 RoutingNumber 021000021 ABA-*****0021",
            "1 CreditCard 4111 1111 1111 1111 ****-****-****-1111",
            "2 Phone (555) 123-4567 ***-***-4567",
            "2 Email jane.doe@example.com j***@example.com",
            "2 DateOfBirth 04/12/1980 04***80",
        ], found.Select(d => $"{d.PageNumber} {d.Category} {d.MatchedText} {d.MaskedPreview}"));
        Assert.Equal("Tax / Financial PII", found.Single(d => d.Category == PiiCategory.EIN).ReasonCode);
    }

    [Fact]
    public async Task FailedChecksumsAndInvalidSsnPrefixAreNotFlagged()
    {
        using var dir = new TempDir();
        var found = await Scan(dir, new RedactionSettings(),
            ["Card: 4111 1111 1111 1112", "Routing Number: 021000022", "SSN: 000-12-3456"]);

        Assert.Empty(found);
    }

    [Fact]
    public async Task OverlappingHitsKeepOnlyTheHighestPriority()
    {
        using var dir = new TempDir();
        var found = await Scan(dir, new RedactionSettings { CustomTermsRaw = "Okafor" },
            ["SSN: 123-45-6789", "Account Number: 234-56-7890", "Email: m.okafor@harbor-law.example.org"]);

        Assert.Equal(["SSN 123-45-6789", "SSN 234-56-7890", "Email m.okafor@harbor-law.example.org", "Custom okafor"],
            found.Select(d => $"{d.Category} {d.MatchedText}"));
    }

    [Fact]
    public async Task TextLayerBoxHoldsItsLettersDescenders()
    {
        using var dir = new TempDir();
        var found = await Scan(dir, new RedactionSettings(), ["Email: j_vance+closing@title.example.com"]);

        using var doc = UglyToad.PdfPig.PdfDocument.Open(dir["scan.pdf"]);
        var page = doc.GetPage(1);
        var lowestGlyph = page.GetWords().Single(w => w.Text.Contains('@')).Letters.Min(l => l.BoundingBox.Bottom);
        Assert.True(found.Single().Bounds.Bottom >= 1 - lowestGlyph / page.Height);
    }

    [Fact]
    public async Task WordsPastThePageEdgeDoNotStopTheScan()
    {
        using var dir = new TempDir();
        var found = await Scan(dir, new RedactionSettings(), ["SSN: 123-45-6789 " + string.Join(' ', Enumerable.Repeat("filler", 20))]);

        Assert.Equal(["SSN 123-45-6789"], found.Select(d => $"{d.Category} {d.MatchedText}"));
    }

    [Fact]
    public async Task AccountNumberStopsAtItsLineEnd()
    {
        using var dir = new TempDir();
        var found = await Scan(dir, new RedactionSettings(), ["Account Number: 884029104721", "2024 Annual Statement"]);

        Assert.Equal(["BankAccount 884029104721 ACCT-***4721"], found.Select(d => $"{d.Category} {d.MatchedText} {d.MaskedPreview}"));
    }

    [Fact]
    public async Task CustomTermsAndPatternsAreFoundPastABadPattern()
    {
        using var dir = new TempDir();
        var settings = new RedactionSettings
        {
            DetectSsn = false, DetectEin = false, DetectBankAccount = false, DetectRoutingNumber = false,
            DetectCreditCard = false, DetectPhone = false, DetectEmail = false, DetectDob = false,
            CustomTermsRaw = "regex:([\neleanor vance\nregex:MAT-\\d{4}",
        };
        var found = await Scan(dir, settings, ["Client Eleanor Vance signed", "Matter MAT-2024 opened"]);

        Assert.Equal(["Custom Eleanor Vance", "Custom MAT-2024"], found.Select(d => $"{d.Category} {d.MatchedText}"));
    }
}
