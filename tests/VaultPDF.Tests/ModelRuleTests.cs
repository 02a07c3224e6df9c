using VaultPDF.Models;

namespace VaultPDF.Tests;

public class ModelRuleTests
{
    [Fact]
    public void ToolsReadTheRedactedCopyOnceAssignedEvenIfMissing()
    {
        using var dir = new TempDir();
        var doc = new BatchDocument { FilePath = dir["original.pdf"], RedactionOutOfDate = true };
        Assert.Equal(dir["original.pdf"], doc.ToolInputPath);

        doc.RedactedFilePath = dir["gone_REDACTED.pdf"];
        Assert.Equal((dir["gone_REDACTED.pdf"], false, false), (doc.ToolInputPath, doc.HasRedactedCopy, doc.RedactionOutOfDate));

        File.WriteAllText(doc.RedactedFilePath, "%PDF");
        Assert.True(doc.HasRedactedCopy);
    }

    [Theory]
    [InlineData(PiiCategory.SSN, true, 0.18)]
    [InlineData(PiiCategory.Phone, true, 0.3)]
    [InlineData(PiiCategory.SSN, false, 0.3)]
    public void KeepLast4StopsTheBoxBeforeTheLastFourCharacters(PiiCategory category, bool keepLast4, double width)
    {
        var item = new RedactionItem { Category = category, MatchedText = "123-45-6789", Bounds = new NormalizedRect(0.1, 0.2, 0.3, 0.02) };

        var bounds = item.GetEffectiveBounds(keepLast4);

        Assert.Equal((0.1, 0.2, width, 0.02), (bounds.X, bounds.Y, Math.Round(bounds.Width, 9), bounds.Height));
    }
}
