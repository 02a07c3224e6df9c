/*
 * Tests for the redaction service, the forensic audit and certificate, and the privilege log
 * export. Each test builds small PDFs with TestPdf in its own TempDir and runs one service. It
 * then reads the output back, using PdfPig for the text and PdfSharp for the document info. The
 * audit tests pass an original file, a redacted file and the redaction items. They check which
 * values are reported as leaked and how the applied redactions are counted by category.
 */
using PdfSharp.Pdf.IO;
using VaultPDF.Models;
using VaultPDF.Services;

namespace VaultPDF.Tests;

public class RedactionAndAuditTests
{
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task NoEnabledBoxCopiesPagesAndHonoursScrubMetadata(bool scrub)
    {
        using var dir = new TempDir();
        var input = TestPdf.Make(dir["in.pdf"], ["SSN: 123-45-6789"], ["Second page"]);
        // Title and author are set so that the scrub case has metadata to remove.
        using (var doc = PdfReader.Open(input, PdfDocumentOpenMode.Modify))
        {
            doc.Info.Title = "Smith Intake";
            doc.Info.Author = "J. Smith";
            doc.Save(input);
        }
        // The box is disabled, so nothing should be drawn or burned, even though its text is on
        // page 1.
        var box = new RedactionItem { PageNumber = 1, Category = PiiCategory.SSN, MatchedText = "123-45-6789",
            Bounds = new NormalizedRect(0.1, 0.1, 0.2, 0.02), IsEnabled = false };
        var redactor = new PdfRedactionService(new PdfRenderService(), new OfflineOcrService());

        var result = await redactor.ApplyRedactionsAsync(input, dir["out.pdf"], [box],
            new RedactionSettings { ScrubMetadata = scrub, FlattenAllPages = false });

        // Both pages count as processed, yet with no enabled box and FlattenAllPages off, no page
        // is flattened and no redaction is counted.
        Assert.Equal((2, 0, 0), (result.PagesProcessed, result.PagesFlattened, result.RedactionsApplied));
        var text = TestPdf.Text(dir["out.pdf"]);
        // The SSN stays readable, so the pages were copied with their text layer intact.
        Assert.Contains("123-45-6789", text[0]);
        Assert.Contains("Second page", text[1]);
        using var output = PdfReader.Open(dir["out.pdf"], PdfDocumentOpenMode.Import);
        // Scrubbing empties the title and author; without it, both are carried over unchanged.
        Assert.Equal(scrub ? ("", "") : ("Smith Intake", "J. Smith"), (output.Info.Title, output.Info.Author));
    }

    [Fact]
    public void AuditCountsOnlySearchedTokensStillInTheText()
    {
        using var dir = new TempDir();
        // The redacted copy drops only the phone line, so the SSN and ABC remain in its text.
        var original = TestPdf.Make(dir["orig.pdf"], ["SSN 123-45-6789", "Ref ABC", "Tel 555-123-4567"]);
        var redacted = TestPdf.Make(dir["red.pdf"], ["SSN 123-45-6789", "Ref ABC"]);
        RedactionItem Item(PiiCategory cat, string text, DetectionSource src = DetectionSource.TextLayer, bool on = true) =>
            new() { Category = cat, MatchedText = text, Source = src, IsEnabled = on, PageNumber = 1 };

        // RedactionsApplied of 4 counts the four enabled items and leaves out the disabled phone
        // item. The breakdown lists SSN 2 for the two enabled SSN items, and names the manual and
        // custom categories Manual Box and Custom Term. Only one leak is expected, even though
        // both 123-45-6789 and ABC remain in the redacted text.
        var record = new ForensicCertificateService().AuditRedactedFile(original, redacted,
        [
            Item(PiiCategory.SSN, "123-45-6789"),
            Item(PiiCategory.SSN, "987-65-4321"),
            Item(PiiCategory.Manual, "123-45-6789", DetectionSource.ManualDraw),
            Item(PiiCategory.Custom, "ABC"),
            Item(PiiCategory.Phone, "123-45-6789", on: false),
        ], keepLast4Mode: false, "DISC-1");

        Assert.Equal(1, record.LeakedTokensDetected);
        Assert.Equal(4, record.RedactionsApplied);
        Assert.Equal("SSN: 2, Manual Box: 1, Custom Term: 1", record.CategoryBreakdown);
    }

    [Fact]
    public void AuditFindsASpacedValueInAWordByWordLayer()
    {
        using var dir = new TempDir();
        var original = TestPdf.Make(dir["orig.pdf"], ["Client: Miriam Okafor"]);
        var redacted = dir["red.pdf"];
        using (var doc = new PdfSharp.Pdf.PdfDocument())
        {
            // Each word at its own position, as the re-OCR layer writes it: PdfPig reads no spaces.
            using var gfx = PdfSharp.Drawing.XGraphics.FromPdfPage(doc.AddPage());
            var font = new PdfSharp.Drawing.XFont("Arial", 12);
            double x = 72;
            foreach (var word in new[] { "Client:", "Miriam", "Okafor" })
            {
                gfx.DrawString(word, font, PdfSharp.Drawing.XBrushes.Black, x, 100);
                x += gfx.MeasureString(word, font).Width + 4;
            }
            doc.Save(redacted);
        }

        // The searched value contains a space, but the extracted text of this layer has none
        // between the words, so finding the leak means matching across that difference.
        var record = new ForensicCertificateService().AuditRedactedFile(original, redacted,
            [new RedactionItem { Category = PiiCategory.Custom, MatchedText = "Miriam Okafor", PageNumber = 1 }],
            keepLast4Mode: false, "DISC-1");

        Assert.Equal(1, record.LeakedTokensDetected);
    }

    [Fact]
    public void CertificateTotalsItsRecords()
    {
        using var dir = new TempDir();
        // Only the name, the burned count and the leaked count vary; the other fields are fixed
        // filler.
        FileForensicAuditRecord Rec(string name, int burned, int leaked) =>
            new(name, new string('a', 64), new string('b', 64), 2, burned, "SSN: 1", "—", leaked, true);

        var cert = new ForensicCertificateService().GenerateCertificatePdf([Rec("a.pdf", 3, 0), Rec("b.pdf", 4, 2)], dir["cert"]);

        // Totals are summed across records: 3 + 4 = 7 burned and 0 + 2 = 2 leaked. The leak total
        // of 2 is printed on the first page as REVIEW REQUIRED.
        Assert.Equal((2, 7, 2), (cert.FilesAudited, cert.TotalRedactionsBurned, cert.TotalLeakedTokens));
        Assert.Contains("REVIEW REQUIRED: 2", TestPdf.Text(cert.CertificatePdfPath)[0]);
    }

    [Fact]
    public void PrivilegeLogWritesEveryFieldQuotedAndEncoded()
    {
        using var dir = new TempDir();
        // The file name holds a comma and quotes, and the reason code holds HTML, so both CSV
        // quoting and HTML encoding are exercised.
        var entry = new AuditLogEntry
        {
            TimestampUtc = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc), FileName = "Smith, \"Jr\".pdf",
            Action = "Redact", Category = "SSN", ReasonCode = "<b>Privileged</b>", MaskedPreview = "***-**-6789",
            DetectionSource = "Text", PageNumber = 2, IsPartialLast4 = true, BatesRange = "DISC-000001", OutputPath = "out.pdf",
        };
        var audit = new AuditReportService();

        var (csvPath, htmlPath) = audit.ExportPrivilegeLog([entry], dir["log"], "Smith & Jones Log");

        var csv = File.ReadAllText(csvPath);
        // Only the field with a comma and quotes is wrapped, with its inner quotes doubled. The
        // HTML reason code passes into the CSV as it is. The boolean becomes Yes, the timestamp
        // uses yyyy-MM-dd HH:mm:ss, and each row ends in CRLF.
        Assert.Equal(
            "Timestamp (UTC),File Name,Action,Category,Reason Code,Masked Preview,Detection Source,Page,Partial (Last 4 Kept),Bates Range,Output Path\r\n" +
            "2024-01-02 03:04:05,\"Smith, \"\"Jr\"\".pdf\",Redact,SSN,<b>Privileged</b>,***-**-6789,Text,2,Yes,DISC-000001,out.pdf\r\n", csv);
        var html = File.ReadAllText(htmlPath);
        Assert.Contains("<title>Smith &amp; Jones Log</title>", html);
        Assert.Contains("<td>&lt;b&gt;Privileged&lt;/b&gt;</td>", html);
        // The raw tag from the reason code must not appear anywhere in the HTML.
        Assert.DoesNotContain("<b>", html);
        // ExportCsv alone must produce the same text as the CSV half of ExportPrivilegeLog.
        Assert.Equal(csv, File.ReadAllText(audit.ExportCsv([entry], dir["csv"])));
    }
}
