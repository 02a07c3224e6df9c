using PdfSharp.Fonts;

namespace VaultPDF.Services;

/// <summary>
/// PDFsharp font resolver over the Windows Fonts folder for the families VaultPDF draws with.
/// Unknown families fall back to Arial.
/// </summary>
public sealed class WindowsFontResolver : IFontResolver
{
    private static readonly object RegistrationLock = new();

    // Font files per family: regular, bold, italic, bold italic.
    private static readonly Dictionary<string, string[]> FaceFilesByFamily = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Arial"] = ["arial.ttf", "arialbd.ttf", "ariali.ttf", "arialbi.ttf"],
        ["Courier New"] = ["cour.ttf", "courbd.ttf", "couri.ttf", "courbi.ttf"],
        ["Consolas"] = ["consola.ttf", "consolab.ttf", "consolai.ttf", "consolaz.ttf"],
    };

    /// <summary>
    /// Installs this resolver once. A resolver that is already set (for example by a test host)
    /// is left in place.
    /// </summary>
    public static void EnsureRegistered()
    {
        lock (RegistrationLock)
        {
            if (GlobalFontSettings.FontResolver is null)
                GlobalFontSettings.FontResolver = new WindowsFontResolver();
        }
    }

    public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic)
    {
        if (!FaceFilesByFamily.TryGetValue(familyName.Trim(), out var faces))
            faces = FaceFilesByFamily["Arial"];

        int index = (isBold ? 1 : 0) + (isItalic ? 2 : 0);
        // The face name is the font file name, which GetFont reads back.
        return new FontResolverInfo(faces[index]);
    }

    public byte[]? GetFont(string faceName) =>
        File.ReadAllBytes(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), faceName));
}
