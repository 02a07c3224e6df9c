using VaultPDF.Models;
using VaultPDF.Services;

namespace VaultPDF.Tests;

public class HotFolderTests
{
    [Fact]
    public async Task DroppedPdfIsProcessedStampedAndArchived()
    {
        using var dir = new TempDir();
        var render = new PdfRenderService();
        var ocr = new OfflineOcrService();
        using var watcher = new HotFolderWatcherService(
            new PiiDetectionService(render, ocr), new PdfRedactionService(render, ocr), new BatesStampService());
        var log = new List<string>();
        watcher.OnLog += log.Add;
        var counter = 0;
        var nothingToBurn = new RedactionSettings
        {
            DetectSsn = false, DetectEin = false, DetectBankAccount = false, DetectRoutingNumber = false,
            DetectCreditCard = false, DetectPhone = false, DetectEmail = false, DetectDob = false,
            AutoOcrScannedPagesDuringScan = false,
        };
        watcher.Start(dir["hot"], () => nothingToBurn, () => new BatesSettings { Prefix = "HOT-", ZeroPadDigits = 4 }, 5, n => counter = n);
        var dropped = TestPdf.Make(dir["Intake.pdf"], ["SSN 123-45-6789"], ["Page two"]);

        await watcher.ProcessDroppedFileAsync(dropped);

        var processed = Path.Combine(dir["hot"], "Processed", "Intake_PROCESSED.pdf");
        Assert.True(File.Exists(processed), string.Join("\n", log));
        Assert.Equal([processed], Directory.GetFiles(Path.Combine(dir["hot"], "Processed")));
        var text = TestPdf.Text(processed);
        Assert.Contains("HOT-0005", text[0]);
        Assert.Contains("HOT-0006", text[1]);
        Assert.Equal(7, counter);
        Assert.False(File.Exists(dropped));
        Assert.StartsWith("Intake_", Path.GetFileName(Directory.GetFiles(Path.Combine(dir["hot"], "Originals_Archive")).Single()));
    }
}
