using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Security;
using VaultPDF.Models;

namespace VaultPDF.Services;

/// <summary>
/// Action is a display label set to either "Encrypted" or "Unlocked"; PageCount is read from the
/// document that was saved.
/// </summary>
public sealed record PdfSecurityResult(
    string OutputPath,
    string Action,
    int PageCount);

/// <summary>
/// Add or remove password protection on local PDF files.
/// </summary>
public sealed class PdfSecurityService
{
    /// <summary>
    /// Encrypts a PDF with password protection.
    /// At least one password is required; OwnerPassword defaults to the user password
    /// when it is left blank.
    /// </summary>
    public PdfSecurityResult EncryptPdf(string inputPdfPath, string outputPdfPath, PdfSecurityOptions options)
    {
        if (string.IsNullOrWhiteSpace(options.UserPassword) && string.IsNullOrWhiteSpace(options.OwnerPassword))
        {
            throw new ArgumentException("Enter at least a User Password or Owner Password to encrypt the PDF.");
        }

        using var document = PdfReader.Open(inputPdfPath, PdfDocumentOpenMode.Modify);
        PdfSecuritySettings security = document.SecuritySettings;

        // A blank user password is left unset, so an owner-only file opens without a prompt and
        // only the permission flags below restrict it.
        if (!string.IsNullOrWhiteSpace(options.UserPassword))
        {
            security.UserPassword = options.UserPassword;
        }

        // A blank owner password falls back to the user password, so permissions still have an
        // owner password behind them.
        security.OwnerPassword = string.IsNullOrWhiteSpace(options.OwnerPassword) ? options.UserPassword : options.OwnerPassword;

        // One option drives several flags: AllowPrint sets both print levels and AllowModify sets
        // the four editing flags.
        security.PermitPrint                = options.AllowPrint;
        security.PermitFullQualityPrint     = options.AllowPrint;
        security.PermitExtractContent       = options.AllowCopyContent;
        security.PermitModifyDocument       = options.AllowModify;
        security.PermitAnnotations          = options.AllowModify;
        security.PermitAssembleDocument     = options.AllowModify;
        security.PermitFormsFill            = options.AllowModify;

        int pageCount = document.PageCount;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPdfPath))!);
        document.Save(outputPdfPath);

        return new PdfSecurityResult(outputPdfPath, "Encrypted", pageCount);
    }

    /// <summary>
    /// Removes password protection from a PDF, saving an unlocked copy.
    /// Requires the correct user or owner password.
    /// </summary>
    public PdfSecurityResult UnlockPdf(string inputPdfPath, string outputPdfPath, string password)
    {
        // Import mode lets pages be copied into another document; a null password is passed as
        // empty.
        using var document = PdfReader.Open(inputPdfPath, password ?? string.Empty, PdfDocumentOpenMode.Import);

        // Re-save without encryption by creating a new unencrypted document from the pages.
        using var unlocked = new PdfDocument();
        // The new document carries no security settings, so saving it writes the copied pages
        // without encryption.
        for (int i = 0; i < document.PageCount; i++)
        {
            unlocked.AddPage(document.Pages[i]);
        }

        int pageCount = unlocked.PageCount;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPdfPath))!);
        unlocked.Save(outputPdfPath);

        return new PdfSecurityResult(outputPdfPath, "Unlocked", pageCount);
    }
}
