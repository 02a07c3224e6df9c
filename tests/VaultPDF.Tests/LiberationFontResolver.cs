using System.Runtime.CompilerServices;
using PdfSharp.Fonts;

namespace VaultPDF.Tests;

/// <summary>
/// Test stand-in for the Windows Fonts folder: Debian's fonts-liberation, metric-compatible with
/// Arial (Liberation Sans) and Courier New / Consolas (Liberation Mono). Set before any test runs,
/// so WindowsFontResolver.EnsureRegistered leaves it in place.
/// </summary>
internal sealed class LiberationFontResolver : IFontResolver
{
    private const string Folder = "/usr/share/fonts/truetype/liberation";

    [ModuleInitializer]
    internal static void Register() => GlobalFontSettings.FontResolver = new LiberationFontResolver();

    public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
    {
        string family = familyName is "Courier New" or "Consolas" ? "LiberationMono" : "LiberationSans";
        string style = (bold, italic) switch
        {
            (true, true) => "BoldItalic",
            (true, false) => "Bold",
            (false, true) => "Italic",
            _ => "Regular"
        };
        return new FontResolverInfo($"{family}-{style}");
    }

    public byte[] GetFont(string faceName) => File.ReadAllBytes(Path.Combine(Folder, faceName + ".ttf"));
}
