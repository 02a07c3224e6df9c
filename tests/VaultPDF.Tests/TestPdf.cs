using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace VaultPDF.Tests;

/// <summary>A temp folder per test, removed afterwards.</summary>
internal sealed class TempDir : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("vaultpdf-tests-").FullName;
    public string this[string name] => Path.Combine(Root, name);
    public void Dispose() => Directory.Delete(Root, recursive: true);
}

internal static class TestPdf
{
    /// <summary>Writes a Letter PDF with one page per array, each line of text 24 pt below the last.</summary>
    public static string Make(string path, params string[][] pageLines)
    {
        using var doc = new PdfDocument();
        var font = new XFont("Arial", 12);
        foreach (var lines in pageLines)
        {
            var page = doc.AddPage();
            using var gfx = XGraphics.FromPdfPage(page);
            for (int i = 0; i < lines.Length; i++)
                gfx.DrawString(lines[i], font, XBrushes.Black, 72, 100 + 24 * i);
        }
        doc.Save(path);
        return path;
    }

    /// <summary>The text of each page, as PdfPig extracts it.</summary>
    public static string[] Text(string path)
    {
        using var doc = UglyToad.PdfPig.PdfDocument.Open(path);
        return doc.GetPages().Select(p => p.Text).ToArray();
    }
}
