/*
 * Builds a sample set of three synthetic client PDFs in a target folder and returns their paths in
 * creation order. The tax intake and closing disclosure are drawn directly as text with PdfSharp.
 * The wire authorization is first drawn as a text PDF in a temporary file, then rendered to a PNG
 * through the injected render service and written out as a page holding only that image. The font
 * resolver is registered before any font is built, and the file names are fixed, so each run
 * writes to the same paths.
 */
using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace VaultPDF.Services;

/// <summary>
/// Sample firm document generator. Creates a realistic
/// multi-page client packet (Tax Intake + Real Estate Closing + scanned image-only
/// wire authorization) pre-stuffed with varied PII the pattern engine recognises —
/// so users can drop in and immediately experience redaction, Bates stamping, and
/// Offline OCR without hunting for a sample file.
/// </summary>
public sealed class SampleDocumentGenerator
{
    /// <summary>
    /// Used only by the image-only conversion step.
    /// </summary>
    private readonly PdfRenderService _renderService;

    public SampleDocumentGenerator(PdfRenderService renderService) =>
        _renderService = renderService;

    /// <summary>
    /// Each file is written before its path is added, so the list holds three paths in the order
    /// tax, closing, scanned. Any exception from a step propagates and stops later steps.
    /// </summary>
    public async Task<List<string>> GenerateSamplePacketAsync(string targetFolder)
    {
        // Runs before any XFont is constructed in the Create methods below, because every one of
        // them uses Arial.
        WindowsFontResolver.EnsureRegistered();
        // Has no effect when the folder already exists.
        Directory.CreateDirectory(targetFolder);
        var files = new List<string>();

        string taxPath = Path.Combine(targetFolder, "01_Client_Tax_Intake_Form.pdf");
        CreateClientTaxIntakePdf(taxPath);
        files.Add(taxPath);

        string closingPath = Path.Combine(targetFolder, "02_Real_Estate_Closing_Disclosure.pdf");
        CreateClosingDisclosurePdf(closingPath);
        files.Add(closingPath);

        // Scanned image-only PDF — renders a text-bearing source page, then
        // re-emits it as a single raster XImage page with NO text layer at all,
        // mirroring a flatbed/MFP scan of a wire authorization form.
        string scannedTemp = Path.Combine(targetFolder, "_temp_scan_src.pdf");
        string scannedPath = Path.Combine(targetFolder, "03_Scanned_Wire_Authorization.pdf");
        CreateWireAuthSourcePdf(scannedTemp);
        // Awaited before the delete below so the render service has finished reading the temporary
        // source file.
        await ConvertToImageOnlyScannedPdfAsync(scannedTemp, scannedPath);
        // A failed delete is ignored, so the temporary file may remain, but it is never added to
        // the returned list.
        try { File.Delete(scannedTemp); } catch { /* best-effort temp cleanup */ }
        files.Add(scannedPath);

        return files;
    }

    // ------------------------------------------------------------------ //
    //  PDFs                                                              //
    // ------------------------------------------------------------------ //

    private static void CreateClientTaxIntakePdf(string path)
    {
        using var doc = new PdfDocument();
        doc.Info.Title = "2026 Client Tax & Legal Intake Form - CONFIDENTIAL";
        doc.Info.Author = "Apex CPA & Legal Group";
        // These fonts are shared by both pages through the local line helpers.
        var headerFont = new XFont("Arial", 16, XFontStyleEx.Bold);
        var sectionFont = new XFont("Arial", 11, XFontStyleEx.Bold);
        var bodyFont = new XFont("Arial", 10, XFontStyleEx.Regular);
        var footerFont = new XFont("Arial", 8.5, XFontStyleEx.Regular);

        PdfPage page = doc.AddPage();
        using (XGraphics gfx = XGraphics.FromPdfPage(page))
        {
            // Opaque dark band across the full page width, 68 pt tall, behind the white header
            // text at baseline 42.
            gfx.DrawRectangle(new XSolidBrush(XColor.FromArgb(255, 15, 23, 42)), 0, 0, page.Width.Point, 68);
            gfx.DrawString("APEX CPA & LEGAL ADVISORY — CLIENT INTAKE FORM", headerFont, XBrushes.White, new XPoint(42, 42));

            // y is the baseline of the next line, captured by AddLine, which advances it by 20 pt.
            // Extra y += steps add section gaps: section 1 starts at 100, its eighth line sits at
            // 240, y becomes 260, and +14 puts section 2 at 274.
            double y = 100;
            void AddLine(string text, XFont? f = null)
            {
                gfx.DrawString(text, f ?? bodyFont, XBrushes.Black, new XPoint(42, y));
                y += 20;
            }

            AddLine("SECTION 1: TAXPAYER & ENTITY IDENTIFICATION", sectionFont);
            AddLine("Full Legal Name: Eleanor Vance-Sterling");
            AddLine("Social Security Number (SSN): 123-45-6789");
            AddLine("Spouse SSN: 234-56-7890");
            AddLine("Date of Birth: 04/18/1982");
            AddLine("Business Entity: Sterling Holdings LLC   |   EIN: 47-2938471");
            AddLine("Email Address: eleanor.sterling@sterlingholdings.example.com");
            AddLine("Primary Phone: (312) 555-0194   |   Mobile: 312-555-0148");
            y += 14;

            AddLine("SECTION 2: DIRECT DEPOSIT & RETAINER BANKING DETAILS", sectionFont);
            AddLine("Financial Institution: First Midwest Commercial Bank");
            AddLine("ABA Routing Number: 021000021");
            AddLine("Checking Account Number: 884029104721");
            AddLine("Retainer Card on File: 4532-0151-1283-0366   (Exp 08/29)");
            y += 14;

            AddLine("SECTION 3: MATTER NOTES", sectionFont);
            AddLine("Client requested quarterly estimated tax filings and representation in");
            AddLine("Escrow Dispute #2026-CV-04912. All PII must be redacted prior to");
            AddLine("opposing counsel production and stamped with sequential Bates numbers.");

            // The footer is placed 42 pt above the bottom edge, independent of y.
            gfx.DrawString("Synthetic test document generated offline by VaultPDF — safe for testing.",
                footerFont, XBrushes.Gray, new XPoint(42, page.Height.Point - 42));
        }

        // Second page (continuation)
        PdfPage page2 = doc.AddPage();
        // The second page has its own graphics and its own counter starting at 60, higher than
        // page one because there is no header band.
        using (XGraphics gfx2 = XGraphics.FromPdfPage(page2))
        {
            double y2 = 60;
            void AddLine2(string text, XFont? f = null)
            {
                gfx2.DrawString(text, f ?? bodyFont, XBrushes.Black, new XPoint(42, y2));
                y2 += 20;
            }

            AddLine2("SCHEDULE B — ADDITIONAL ACCOUNTS & AUTHORIZED SIGNERS", sectionFont);
            AddLine2("Trust Account #: 990184726150   |   Routing: 071000013");
            AddLine2("Backup Contact Email: paralegal.desk@sterlingholdings.example.com");
            AddLine2("Backup Phone: (312) 555-0199");
            AddLine2("Corporate Tax ID (EIN): 82-1049582");
            y2 += 16;
            AddLine2("Signature: ______________________________   Date: 11/29/2026");
        }

        // Both graphics blocks have closed before the document is saved.
        doc.Save(path);
    }

    private static void CreateClosingDisclosurePdf(string path)
    {
        using var doc = new PdfDocument();
        doc.Info.Title = "Real Estate Closing Disclosure - 742 Evergreen Terrace";
        var headerFont = new XFont("Arial", 15, XFontStyleEx.Bold);
        var sectionFont = new XFont("Arial", 11, XFontStyleEx.Bold);
        var bodyFont = new XFont("Arial", 10, XFontStyleEx.Regular);

        // Produces exactly three pages; p picks the header text and which content branch is drawn.
        for (int p = 1; p <= 3; p++)
        {
            PdfPage page = doc.AddPage();
            // Disposed at the end of each iteration, before the next page is added.
            using var gfx = XGraphics.FromPdfPage(page);
            gfx.DrawRectangle(new XSolidBrush(XColor.FromArgb(255, 30, 58, 138)), 0, 0, page.Width.Point, 56);
            gfx.DrawString($"CLOSING DISCLOSURE — PAGE {p} OF 3", headerFont, XBrushes.White, new XPoint(42, 36));

            // Declared inside the loop, so each page restarts at 90 and the local AddLine captures
            // that iteration's y.
            double y = 90;
            void AddLine(string text, XFont? f = null)
            {
                gfx.DrawString(text, f ?? bodyFont, XBrushes.Black, new XPoint(42, y));
                y += 20;
            }

            if (p == 1)
            {
                AddLine("TRANSACTION INFORMATION", sectionFont);
                AddLine("Property Address: 742 Evergreen Terrace, Suite 4B, Austin, TX 78701");
                AddLine("Buyer: Marcus Vance   |   SSN: 345-67-8901   |   DOB: 09/12/1979");
                AddLine("Seller: Oakridge Properties LLC   |   EIN: 74-8829103");
                AddLine("Loan Number: 774920183746");
                AddLine("Escrow Account Number: 440192837465   |   ABA Routing: 111000025");
                AddLine("Closing Agent Email: closings@lonestartitle.example.com");
            }
            else if (p == 2)
            {
                AddLine("LOAN COSTS & SETTLEMENT CHARGES", sectionFont);
                AddLine("Loan Amount: $485,000.00   |   Interest Rate: 6.125%");
                AddLine("Origination Charges: $2,450.00");
                AddLine("Title Insurance & Recording Fees: $3,180.00");
                AddLine("Buyer Wire Account #: 551029384756");
                AddLine("Broker Phone: (512) 555-0177");
            }
            else
            {
                AddLine("CASH TO CLOSE & SIGNATURES", sectionFont);
                AddLine("Total Closing Costs: $14,620.00");
                AddLine("Earnest Money Deposit: $10,000.00");
                AddLine("Cash to Close: $92,120.00");
                AddLine("Buyer Signature: ________________________   Date: 11/29/2026");
                AddLine("Seller Signature: ________________________   Date: 11/29/2026");
            }
        }

        doc.Save(path);
    }

    private static void CreateWireAuthSourcePdf(string path)
    {
        using var doc = new PdfDocument();
        PdfPage page = doc.AddPage();
        using var gfx = XGraphics.FromPdfPage(page);
        var titleFont = new XFont("Arial", 16, XFontStyleEx.Bold);
        var bodyFont = new XFont("Arial", 11.5, XFontStyleEx.Regular);

        // Spacing is 26 pt per line here, wider than the other documents, matching the larger 11.5
        // pt body font.
        double y = 72;
        void AddLine(string text, XFont? f = null)
        {
            gfx.DrawString(text, f ?? bodyFont, XBrushes.Black, new XPoint(48, y));
            y += 26;
        }

        AddLine("SCANNED WIRE TRANSFER AUTHORIZATION (IMAGE-ONLY PDF)", titleFont);
        y += 10;
        AddLine("Authorized Signer: David Chen");
        AddLine("SSN: 456-78-9012");
        AddLine("Account Number: 662910482910");
        AddLine("Routing Number: 021000021");
        AddLine("Contact Email: dchen@pacificcapital.example.com");
        AddLine("Phone: 415-555-0182");
        y += 14;
        AddLine("This PDF has ZERO text layer — it tests VaultPDF's Offline OCR");
        AddLine("and Auto-Redaction on scanned client paperwork.");

        doc.Save(path);
    }

    private async Task ConvertToImageOnlyScannedPdfAsync(string sourcePdfPath, string destPdfPath)
    {
        // Page numbers are 1-based; 200 dpi sets the pixel resolution of the PNG, while the
        // returned point sizes describe the source page.
        RenderedPdfPage rendered = await _renderService.RenderPageAsync(sourcePdfPath, 1, dpi: 200);

        using var output = new PdfDocument();
        PdfPage page = output.AddPage();
        // The output page takes the source page's point size, so the embedded image maps onto it
        // at the same scale.
        page.Width = XUnit.FromPoint(rendered.PageWidthPoints);
        page.Height = XUnit.FromPoint(rendered.PageHeightPoints);

        using XGraphics gfx = XGraphics.FromPdfPage(page);
        // Wraps the PNG bytes in a read-only stream without copying them into a new buffer.
        using var ms = new MemoryStream(rendered.PngBytes, 0, rendered.PngBytes.Length, writable: false, publiclyVisible: true);
        using XImage image = XImage.FromStream(ms);
        // The image fills the whole page from the origin, so its pixels are the page's only
        // content and no text can be extracted from it.
        gfx.DrawImage(image, 0, 0, rendered.PageWidthPoints, rendered.PageHeightPoints);

        output.Save(destPdfPath);
    }
}
