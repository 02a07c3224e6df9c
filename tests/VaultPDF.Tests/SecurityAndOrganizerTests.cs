/*
 * Tests for password protection and the page organizer, each run on small PDFs made by TestPdf
 * inside a TempDir. Order joins the extracted text of each page with commas, so a page is
 * identified by the words drawn on it. The organizer calls edit the given file in place.
 * Encryption and unlocking write to a separate output path.
 */
using PdfSharp.Pdf.IO;
using VaultPDF.Models;
using VaultPDF.Services;

namespace VaultPDF.Tests;

public class SecurityAndOrganizerTests
{
    private static readonly PageOrganizerService Organizer = new();

    private static string Order(string path) => string.Join(",", TestPdf.Text(path));

    [Fact]
    public void EncryptedPdfNeedsThePasswordToUnlock()
    {
        using var dir = new TempDir();
        var input = TestPdf.Make(dir["in.pdf"], ["Secret page"], ["Page two"]);
        var security = new PdfSecurityService();

        security.EncryptPdf(input, dir["locked.pdf"], new PdfSecurityOptions { UserPassword = "user-pw", OwnerPassword = "owner-pw" });

        // Opening the file without a password must fail, and so must unlocking it with a wrong
        // one.
        Assert.ThrowsAny<Exception>(() => PdfReader.Open(dir["locked.pdf"], PdfDocumentOpenMode.Import).Dispose());
        Assert.ThrowsAny<Exception>(() => security.UnlockPdf(dir["locked.pdf"], dir["bad.pdf"], "wrong"));
        // The user password alone is enough to unlock, and both pages come back in their original
        // order.
        Assert.Equal(2, security.UnlockPdf(dir["locked.pdf"], dir["open.pdf"], "user-pw").PageCount);
        Assert.Equal("Secret page,Page two", Order(dir["open.pdf"]));
    }

    [Fact]
    public void EncryptRefusesBothPasswordsBlank()
    {
        using var dir = new TempDir();
        var input = TestPdf.Make(dir["in.pdf"], ["Page"]);

        Assert.Throws<ArgumentException>(() => new PdfSecurityService().EncryptPdf(input, dir["out.pdf"],
            new PdfSecurityOptions { UserPassword = " ", OwnerPassword = "" }));
        // A refused call leaves no output file.
        Assert.False(File.Exists(dir["out.pdf"]));
    }

    [Fact]
    public void RotateNormalizesNegativeTurns()
    {
        using var dir = new TempDir();
        var path = TestPdf.Make(dir["in.pdf"], ["A"], ["B"]);

        // Page numbers are 1-based. Page 2 turns, page 1 keeps 0, and a turn of -90 is stored as
        // 270.
        Organizer.RotatePage(path, 2, -90);

        using var doc = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        Assert.Equal((0, 270), (doc.Pages[0].Rotate, doc.Pages[1].Rotate));
    }

    [Fact]
    public void MovePutsThePageAtTheNewPosition()
    {
        using var dir = new TempDir();
        var path = TestPdf.Make(dir["in.pdf"], ["A"], ["B"], ["C"], ["D"]);

        // Moving page 1 to position 3 makes A the third page, giving B,C,A,D.
        Organizer.MovePage(path, 1, 3);

        Assert.Equal("B,C,A,D", Order(path));
    }

    [Fact]
    public void DeleteRemovesThePageButNeverTheLast()
    {
        using var dir = new TempDir();
        var path = TestPdf.Make(dir["in.pdf"], ["A"], ["B"]);

        // DeletePage returns the number of pages left. A delete that would empty the document
        // throws and leaves the file unchanged.
        Assert.Equal(1, Organizer.DeletePage(path, 1));
        Assert.Equal("B", Order(path));
        Assert.Throws<InvalidOperationException>(() => Organizer.DeletePage(path, 1));
        Assert.Equal("B", Order(path));
    }

    [Theory]
    [InlineData(90, 0.8, 0.0, 0.2, 0.1)]
    [InlineData(-90, 0.0, 0.9, 0.2, 0.1)]
    [InlineData(180, 0.9, 0.8, 0.1, 0.2)]
    public void BoxFollowsAQuarterTurn(int degrees, double x, double y, double w, double h)
    {
        // The box is 0.1 wide and 0.2 high at the top-left corner. A quarter turn either way swaps
        // width and height: 90 gives x 0.8 at the top, and -90 gives y 0.9 at the left. A turn of
        // 180 mirrors both axes without swapping, giving x 0.9 and y 0.8.
        var r = PageOrganizerService.RotateNormalizedRectQuarterTurns(new NormalizedRect(0, 0, 0.1, 0.2), degrees);

        // Rounding to 9 places keeps floating-point error from failing the exact comparison.
        Assert.Equal((x, y, w, h), (Math.Round(r.X, 9), Math.Round(r.Y, 9), Math.Round(r.Width, 9), Math.Round(r.Height, 9)));
    }
}
