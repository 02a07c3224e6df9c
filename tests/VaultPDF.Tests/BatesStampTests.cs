using System.Text.RegularExpressions;
using VaultPDF.Models;
using VaultPDF.Services;

namespace VaultPDF.Tests;

public class BatesStampTests
{
    [Theory]
    [InlineData(false, "ABC-0007|ABC-0008|ABC-0009", "ABC-0009", 10)]
    [InlineData(true, "|ABC-0007|ABC-0008", "ABC-0008", 9)]
    public void StampsPagesInOrderFromTheCounter(bool skipFirst, string pageStamps, string last, int next)
    {
        using var dir = new TempDir();
        var input = TestPdf.Make(dir["in.pdf"], ["One"], ["Two"], ["Three"]);
        var settings = new BatesSettings { Prefix = "ABC-", ZeroPadDigits = 4, StartNumber = 7, SkipFirstPage = skipFirst };

        var result = new BatesStampService().StampDocument(input, dir["out.pdf"], settings, settings.StartNumber);

        Assert.Equal(pageStamps.Split('|'), TestPdf.Text(dir["out.pdf"]).Select(t => Regex.Match(t, @"ABC-\d+").Value));
        Assert.Equal(("ABC-0007", last, next), (result.FirstStamp, result.LastStamp, result.NextCounterNumber));
    }

    [Theory]
    [InlineData(-3, "X-5")]
    [InlineData(20, "X-000000000005")]
    public void FormatNumberClampsThePadWidth(int digits, string expected) =>
        Assert.Equal(expected, new BatesSettings { Prefix = "X-", ZeroPadDigits = digits }.FormatNumber(5));
}
