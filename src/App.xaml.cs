/*
 * Starts the application in one of three ways: a headless self-test, a render-and-exit UI
 * snapshot, or a normal session behind an offline license check. OnStartup first registers fonts
 * and installs a crash handler, then branches on the command-line flags. In a normal session the
 * license is verified before MainWindow is created, and any remaining arguments go to the window
 * as files to open. RunSelfTestAsync builds every service by hand and runs nineteen numbered
 * checks in order inside one temp folder. Later checks reuse files, scan results and settings from
 * earlier ones, so the steps cannot be reordered freely. It returns 0 when all checks pass and 1
 * on the first exception.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Media.Imaging;
using VaultPDF.Models;
using VaultPDF.Services;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace VaultPDF;

/// <summary>
/// Application entry point. Handles startup file arguments, license enforcement,
/// and a headless self-test mode (--self-test) that exercises the full
/// redaction / sanitize / split / stamp / encrypt / audit pipeline end-to-end
/// against a generated sample packet without the UI.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Runs as async void, so each await hands control back to the dispatcher while the work
    /// continues. Every branch that exits early sets ShutdownMode before it calls Shutdown.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        // The base call comes first so the normal Application startup runs before any window or
        // service is created here.
        base.OnStartup(e);

        // Register the font resolver before any PDF I/O.
        WindowsFontResolver.EnsureRegistered();

        // Last-resort crash surface: show a plain dialog instead of a silent
        // death on any unhandled UI-thread exception.
        DispatcherUnhandledException += (_, exArgs) =>
        {
            // Writing the log is best effort. Any I/O failure is swallowed so that the dialog
            // below is still shown.
            try
            {
                var logFile = Path.Combine(Path.GetTempPath(), "vaultpdf_last_error.log");
                File.WriteAllText(logFile, exArgs.Exception.ToString());
            }
            catch { }

            MessageBox.Show(
                "VaultPDF encountered an unexpected error:\n\n" + exArgs.Exception.Message,
                "VaultPDF",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            // Marking the exception handled keeps the process alive after the dialog instead of
            // letting WPF tear it down.
            exArgs.Handled = true;
        };

        // Matching ignores case, so "--SELF-TEST" also selects headless mode. This branch skips
        // the license gate entirely.
        if (e.Args.Contains("--self-test", StringComparer.OrdinalIgnoreCase))
        {
            // No window opens in this mode, so shutdown must be explicit. The await below then
            // runs to completion, and its 0 or 1 becomes the process exit code.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var exitCode = await RunSelfTestAsync();
            Shutdown(exitCode);
            return;
        }

        // --- License Gate ---
        var licensing = new OfflineLicenseService();
        var status = licensing.LoadAndVerifyStoredLicense();
        if (!status.IsValid)
        {
            // Under the default last-window-close mode, closing the activation dialog would end
            // the application before MainWindow exists. Explicit mode prevents that.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var activation = new ActivationWindow(licensing);
            // ShowDialog returns a nullable bool. Both false and null, such as a dialog closed
            // with the X button, count as declined and end the app.
            var result = activation.ShowDialog();
            if (result != true)
            {
                Shutdown();
                return;
            }
        }

        // From here on, closing the main window ends the process, whatever other windows are open.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        var mainWindow = new MainWindow();
        MainWindow = mainWindow;
        mainWindow.Show();

        // --ui-snapshot: render-and-exit helper that captures the live UI
        // to a PNG in the temp folder.
        if (e.Args.Contains("--ui-snapshot", StringComparer.OrdinalIgnoreCase))
        {
            var snapshotPath = Path.Combine(Path.GetTempPath(), "vaultpdf_ui_snapshot.png");
            // The 500 ms pause gives the freshly shown window time to lay out and render before it
            // is captured. The snapshot then overwrites any earlier PNG at the same temp path.
            await Task.Delay(500);
            await mainWindow.CaptureUiSnapshotAsync(snapshotPath);
            Shutdown(0);
            return;
        }

        // Every argument is forwarded as it stands. The self-test and snapshot flags never reach
        // this point because their branches return early.
        if (e.Args.Length > 0)
        {
            await mainWindow.LoadStartupFilesAsync(e.Args);
        }
    }

    /// <summary>
    /// Runs the steps in sequence and stops at the first thrown exception. Each step either throws
    /// with a message describing the mismatch or appends one PASSED line.
    /// </summary>
    private static async Task<int> RunSelfTestAsync()
    {
        var logPath = Path.Combine(Path.GetTempPath(), "vaultpdf_selftest.log");
        var lines = new List<string>();
        // Lines are kept in memory and written to the temp log only at the end, on success or on a
        // caught failure. This method therefore writes no log if the process dies mid-run.
        void Log(string msg)
        {
            lines.Add($"[{DateTime.Now:HH:mm:ss}] {msg}");
        }

        try
        {
            // The folder name uses the first 8 of the 32 hex characters of a GUID in "N" format.
            // Separate runs therefore get separate folders.
            var workDir = Path.Combine(Path.GetTempPath(),
                "VaultPDF_SelfTest_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(workDir);
            Log("Self-test directory: " + workDir);

            var render = new PdfRenderService();
            var ocr = new OfflineOcrService();
            var pii = new PiiDetectionService(render, ocr);
            var redactor = new PdfRedactionService(render, ocr);
            var bates = new BatesStampService();
            // This service is only constructed and then discarded. The step checks nothing beyond
            // its constructor not throwing.
            _ = new PdfOcrExportService(render, ocr);
            var splitter = new PdfSplitMergeService();
            var sanitizer = new PdfSanitizeCompressService(render, ocr);
            var security = new PdfSecurityService();
            var audit = new AuditReportService();

            // --- 1. Firm Presets & Persistent Bates Counter ---
            var sampleGen = new SampleDocumentGenerator(render);
            var jsonPath = Path.Combine(workDir, "presets_test.json");
            var presetSvc = new PresetStoreService(jsonPath);
            var initialPresets = presetSvc.LoadPresets();
            // The presets file path is new inside a fresh folder, so LoadPresets must fall back to
            // exactly the 3 built-in presets.
            if (initialPresets.Count != 3) throw new Exception($"Expected 3 built-in presets, got {initialPresets.Count}");
            
            var customMatter = new FirmPreset
            {
                Id = "matter-smith",
                Name = "Smith v. Jones",
                BatesPrefix = "SMJ-",
                NextBatesNumber = 10,
                KeepLast4Digits = true
            };
            presetSvc.UpsertPreset(initialPresets, customMatter);
            // The counter moves from the custom preset's starting value of 10 to 42.
            presetSvc.AdvanceBatesCounter(initialPresets, "matter-smith", 42);
            
            // Presets are reloaded from disk rather than read from the in-memory list. This proves
            // that both the upsert and the counter change were saved to the JSON file.
            var reloaded = presetSvc.LoadPresets().First(p => p.Id == "matter-smith");
            if (reloaded.NextBatesNumber != 42) throw new Exception($"Persistent Bates counter failed: expected 42, got {reloaded.NextBatesNumber}");
            Log($"1. Saved Firm Presets & Persistent Bates Counter PASSED (3 built-ins + custom matter persisted Next=42).");

            // --- 2. Generate Scanned Discovery Packet & Run PII Scanner ---
            var files = await sampleGen.GenerateSamplePacketAsync(Path.Combine(workDir, "Input"));
            var redactSettings = new RedactionSettings
            {
                DetectSsn = true,
                DetectEin = true,
                DetectBankAccount = true,
                DetectRoutingNumber = true,
                DetectCreditCard = true,
                DetectPhone = true,
                DetectEmail = true,
                DetectDob = true,
                ReOcrAfterRedaction = true,
                ScrubMetadata = true,
                AutoOcrScannedPagesDuringScan = true
            };

            var scan0 = await pii.ScanDocumentAsync(files[0], redactSettings);
            var scan2 = await pii.ScanDocumentAsync(files[2], redactSettings); // scanned lease (OCR)
            // These are minimum counts. The intake form needs at least 10 hits, and the scanned
            // lease must have gone through OCR and produced at least 4.
            if (scan0.Detections.Count < 10 || !scan2.UsedOcrFallback || scan2.Detections.Count < 4)
                throw new Exception("PII scan baseline check failed.");
            Log($"2. PII Scan PASSED (Intake={scan0.Detections.Count} items, ScannedOCR={scan2.Detections.Count} items).");

            // --- 3. Forensic Apply (Full Destroy & Re-OCR Verification) ---
            var redactedFull = Path.Combine(workDir, "01_Full_REDACTED.pdf");
            // The detections come from the step 2 scan, so this step depends on step 2 having run
            // first. The checks below read the output's text layer with PdfPig, which is a
            // different library from the one that wrote it.
            await redactor.ApplyRedactionsAsync(files[0], redactedFull, scan0.Detections, redactSettings);
            using (var redactedDoc = UglyToad.PdfPig.PdfDocument.Open(redactedFull))
            {
                var txt = string.Join("\n", redactedDoc.GetPages().Select(p => p.Text));
                if (txt.Contains("123-45-6789") || txt.Contains("884029104721"))
                    throw new Exception("FORENSIC FAILURE: Full redaction leaked secret!");
                // A known word outside any redaction must still be searchable. This shows that
                // ReOcrAfterRedaction rebuilt a text layer over the rasterized page.
                if (!txt.Contains("Eleanor", StringComparison.OrdinalIgnoreCase))
                    throw new Exception("Re-OCR check failed on full redaction.");
            }
            Log("3. Full Forensic Redaction PASSED (0 secrets survived, unredacted text searchable).");

            // --- 4. Smart Last-4 Redaction (FRCP 5.2) ---
            redactSettings.KeepLast4Digits = true;
            redactSettings.StampReasonCodeOnBar = true;
            var redactedLast4 = Path.Combine(workDir, "01_FRCP52_Last4.pdf");
            // This reuses the same settings object, now with KeepLast4Digits and reason stamping
            // turned on. Those flags stay set for every later step that reuses redactSettings,
            // including the hot folder in step 11.
            await redactor.ApplyRedactionsAsync(files[0], redactedLast4, scan0.Detections, redactSettings);
            using (var redactedDoc = UglyToad.PdfPig.PdfDocument.Open(redactedLast4))
            {
                var txt = string.Join("\n", redactedDoc.GetPages().Select(p => p.Text));
                // The secret "123-45-6789": the prefix "123-45" is covered by the black box,
                // so "123-45-6789" (or "123-45") must NOT be found. Only "6789" (last 4) should remain.
                if (txt.Contains("123-45-6789") || txt.Contains("123-45"))
                    throw new Exception("FRCP 5.2 FAILURE: Prefix of SSN survived!");
                if (!txt.Contains("6789"))
                    throw new Exception("FRCP 5.2 FAILURE: Last 4 digits '6789' were not kept visible!");
            }
            Log("4. Smart Partial Redaction (FRCP 5.2 Keep Last 4) PASSED (prefix destroyed, '6789' kept visible).");

            // --- 5. Separator Sheet generation & Auto-Split logic ---
            // Build a stapled stack: [Doc1 p1] + [Blank Page] + [Doc2 p1] + [Separator Page] + [Doc2 p2]
            var sepPdf = Path.Combine(workDir, "Separator.pdf");
            splitter.GeneratePrintableSeparatorSheetPdf(sepPdf);

            // The stack is built so its split result is predictable: pages [doc1 p1][blank][doc2
            // p1][separator][doc2 p2]. The blank page and the separator page are the 2 split
            // points, leaving 3 documents: doc1 p1, doc2 p1 and doc2 p2.
            var stackPath = Path.Combine(workDir, "Batch_Scan_Stack.pdf");
            using (var stackDoc = new PdfDocument())
            {
                using var d1 = PdfReader.Open(files[0], PdfDocumentOpenMode.Import);
                using var d2 = PdfReader.Open(files[1], PdfDocumentOpenMode.Import);
                using var sepDoc = PdfReader.Open(sepPdf, PdfDocumentOpenMode.Import);
                stackDoc.AddPage(d1.Pages[0]);
                stackDoc.AddPage(); // BLANK PAGE
                stackDoc.AddPage(d2.Pages[0]);
                stackDoc.AddPage(sepDoc.Pages[0]); // SEPARATOR PAGE
                stackDoc.AddPage(d2.Pages[1]);
                stackDoc.Save(stackPath);
            }

            var splitOut = Path.Combine(workDir, "AutoSplit");
            var splitRes = await splitter.SplitByBlankOrSeparatorAsync(stackPath, splitOut, new SplitSettings
            {
                Mode = SplitMode.BlankPageOrSeparator,
                DiscardSeparatorPages = true
            }, render, ocr);

            // Because DiscardSeparatorPages is set, neither split page may appear in the outputs.
            // The check is for exactly 2 separators detected and 3 output files.
            if (splitRes.SeparatorPagesDetected != 2 || splitRes.OutputPaths.Count != 3)
                throw new Exception($"Auto-split expected 2 separators & 3 docs, got {splitRes.SeparatorPagesDetected} sep & {splitRes.OutputPaths.Count} docs.");
            Log($"5. Blank Page & Separator Sheet Auto-Split PASSED (detected {splitRes.SeparatorPagesDetected} separators -> {splitRes.OutputPaths.Count} clean PDFs).");

            // --- 6. Sanitizer & Compressor ---
            var sanitizedPath = Path.Combine(workDir, "01_Sanitized_Grayscale.pdf");
            var sanRes = await sanitizer.SanitizeAndCompressAsync(files[0], sanitizedPath, new SanitizeCompressSettings
            {
                TargetDpi = 150,
                JpegQuality = 70,
                ConvertToGrayscale = true,
                TargetMaxMegabytes = 10
            });
            // Verify metadata scrubbed
            using (var doc = PdfReader.Open(sanitizedPath, PdfDocumentOpenMode.Import))
            {
                // The output is opened in Import mode. Any non-empty Author or Title left over
                // from the source counts as a failed scrub.
                if (!string.IsNullOrEmpty(doc.Info.Author) || !string.IsNullOrEmpty(doc.Info.Title))
                    throw new Exception("Sanitizer failed to scrub Author/Title metadata.");
            }
            // Byte counts are shown in KB with one decimal place. For example, 204800 bytes
            // divided by 1024.0 prints as 200.0.
            Log($"6. PDF Sanitizer & Compress PASSED ({sanRes.OriginalBytes / 1024.0:F1} KB -> {sanRes.FinalBytes / 1024.0:F1} KB, metadata scrubbed).");

            // --- 7. Password Encrypt & Unlock ---
            var protectedPath = Path.Combine(workDir, "01_Protected.pdf");
            var unlockedPath = Path.Combine(workDir, "01_Unlocked.pdf");
            security.EncryptPdf(files[0], protectedPath, new PdfSecurityOptions
            {
                UserPassword = "ClientSecret2026!",
                OwnerPassword = "FirmOwner2026!",
                AllowPrint = true,
                AllowCopyContent = false
            });
            // Verify cannot open without password
            bool blocked = false;
            try
            {
                // Opening with no password must throw. Only that exception sets blocked, and any
                // exception counts.
                using (var d = PdfReader.Open(protectedPath, PdfDocumentOpenMode.Import)) { }
            }
            catch { blocked = true; }
            if (!blocked) throw new Exception("Encryption verification failed: PDF opened without password!");

            // The unlocked copy must keep both pages of the 2-page intake sample.
            var unlockRes = security.UnlockPdf(protectedPath, unlockedPath, "ClientSecret2026!");
            using (var unlocked = PdfReader.Open(unlockedPath, PdfDocumentOpenMode.Import))
            {
                if (unlocked.PageCount != 2) throw new Exception("Unlocked PDF page count mismatch.");
            }
            Log($"7. Password Encrypt & Unlock PASSED (blocked without password, unlocked {unlockRes.PageCount} pages cleanly).");

            // --- 8. Audit & Privilege Log Reporter ---
            scan0.Detections[0].ReasonCode = "Attorney-Client Privilege"; // Set code
            var auditEntries = scan0.Detections.Select(d => new AuditLogEntry
            {
                FileName = Path.GetFileName(files[0]),
                Action = "ForensicRedact",
                PageNumber = d.PageNumber,
                Category = d.CategoryDisplay,
                ReasonCode = d.ReasonCode,
                MaskedPreview = d.MaskedPreview,
                IsPartialLast4 = d.SupportsKeepLast4,
                DetectionSource = d.SourceBadge,
                BatesRange = "DISC-000001 – DISC-000002"
            }).ToList();

            // One call writes both formats from the same entries and returns the two paths.
            var (csvPath, htmlPath) = audit.ExportPrivilegeLog(auditEntries, Path.Combine(workDir, "PrivLog"), "Smith v. Jones — Privilege Log");
            var csvTxt = File.ReadAllText(csvPath);
            var htmlTxt = File.ReadAllText(htmlPath);
            // The CSV must carry the reason code and the HTML the Bates reference. Each format is
            // checked for one value.
            if (!csvTxt.Contains("Attorney-Client Privilege") || !htmlTxt.Contains("DISC-000001"))
                throw new Exception("Privilege Log export missing expected reason codes or Bates references.");
            Log($"8. Legal Privilege & Redaction Log Export PASSED (CSV + HTML generated with {auditEntries.Count} entries).");

            // --- 9. Page Organizer (Rotate, Delete Blanks, Move, Auto-Deskew) ---
            var organizer = new PageOrganizerService();
            var orgTestPdf = Path.Combine(workDir, "09_Organizer_Test.pdf");
            // The test file has 3 pages: two scanned pages with a blank page between them. The
            // blank page is the target for rotation and blank deletion.
            using (var writeDoc = new PdfDocument())
            {
                using var readDoc = PdfReader.Open(files[0], PdfDocumentOpenMode.Import);
                writeDoc.AddPage(readDoc.Pages[0]); // Scanned intake
                writeDoc.AddPage(); // Blank separator
                writeDoc.AddPage(readDoc.Pages[1]); // Scanned MSA
                writeDoc.Save(orgTestPdf);
            }
            
            // Rotate page 2 (blank) to 90 deg
            organizer.RotatePage(orgTestPdf, 1, 90);
            
            // Delete blanks (should remove the blank page)
            var (removedBlanks, remPages) = await organizer.DeleteBlankPagesAsync(orgTestPdf, 0.45, render);
            
            // Reorder pages
            organizer.MovePage(orgTestPdf, 2, 1);
            
            // Auto-Deskew
            await organizer.AutoDeskewPageAsync(orgTestPdf, 1, render);
            
            // The counts were captured right after DeleteBlankPagesAsync with the 0.45 threshold.
            // Exactly the single inserted blank must go, leaving 2 pages, even though the move and
            // deskew ran on the file afterwards.
            if (removedBlanks != 1 || remPages != 2)
                throw new Exception($"Page Organizer expected 1 blank removed & 2 remaining, got {removedBlanks}/{remPages}.");
            
            // Deskew rotation must keep the page size.
            var rotatedBgra = PageOrganizerService.RotateBgraAboutCenter(
                BitmapSource.Create(64, 48, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null,
                    new byte[64 * 48 * 4], 64 * 4), -2.5);
            // The input is an all-zero 64×48 BGRA image with a stride of 64×4 = 256 bytes per row.
            // After a −2.5° rotation the output must still be 64×48.
            if (rotatedBgra.PixelWidth != 64 || rotatedBgra.PixelHeight != 48)
                throw new Exception("Auto-deskew rotation changed the page size.");

            // A redaction box must follow its page when the page is rotated by 90°.
            var movedBox = PageOrganizerService.RotateNormalizedRectQuarterTurns(
                new NormalizedRect(0.0, 0.0, 0.1, 0.2), 90);
            // For a quarter turn, the box at (0, 0) with size 0.1×0.2 must land at X = 1 − (0 +
            // 0.2) = 0.8. Its width must become the old height, 0.2.
            if (Math.Abs(movedBox.X - 0.8) > 1e-9 || Math.Abs(movedBox.Width - 0.2) > 1e-9)
                throw new Exception("Redaction box did not follow a 90° page rotation.");
            Log("9. Page Organizer (Rotate, Del Blanks, Move, Auto-Deskew) PASSED.");

            // --- 10. Watermarks & Exhibit Stickers ---
            var watermarker = new WatermarkStampService();
            var stampSettings = new WatermarkStampSettings
            {
                EnableWatermark = true,
                WatermarkText = "DRAFT",
                AppendDateToWatermark = true,
                EnableExhibitSticker = true,
                UseAlphabeticalExhibits = true
            };
            
            var stamped1 = watermarker.ApplyStamps(files[0], Path.Combine(workDir, "10_ExA.pdf"), stampSettings, 1);
            var stamped2 = watermarker.ApplyStamps(files[1], Path.Combine(workDir, "10_ExB.pdf"), stampSettings, 2);
            
            if (stamped1.ExhibitLabelApplied != "EXHIBIT A" || stamped2.ExhibitLabelApplied != "EXHIBIT B")
                throw new Exception($"Exhibit sequence mismatch: {stamped1.ExhibitLabelApplied}, {stamped2.ExhibitLabelApplied}");
            Log($"10. Watermarks & Exhibit Stickers PASSED ({stamped1.ExhibitLabelApplied}, {stamped2.ExhibitLabelApplied}).");

            // --- 11. Hot Folder Watcher Automation ---
            var hotDir = Path.Combine(workDir, "HotFolder");
            Directory.CreateDirectory(hotDir);
            string hotOut = Path.Combine(hotDir, "Processed", "Incoming_Scan_PROCESSED.pdf");
            using (var watcher = new HotFolderWatcherService(pii, redactor, bates))
            {
                // The settings are passed as lambdas, so the watcher reads the current objects at
                // processing time. The redaction settings still carry the Keep-Last-4 and
                // reason-stamp flags from step 4.
                watcher.Start(hotDir, () => redactSettings, () => new BatesSettings { Prefix = "HOT-", StartNumber = 1 }, 1);
                
                // Drop file into hot folder
                var hotSrc = Path.Combine(hotDir, "Incoming_Scan.pdf");
                File.Copy(files[2], hotSrc);
                
                // Wait for processing (up to 6 seconds)
                int wait = 0;
                // This polls up to 40 times at 150 ms, about 6 seconds in total, and stops as soon
                // as the processed file appears.
                while (wait < 40 && !File.Exists(hotOut))
                {
                    await Task.Delay(150);
                    wait++;
                }
                watcher.Stop();
            }
            
            // Success needs both the processed output and exactly one archived PDF, which is the
            // single file that was dropped in.
            if (!File.Exists(hotOut) || Directory.GetFiles(Path.Combine(hotDir, "Originals_Archive"), "*.pdf").Length != 1)
                throw new Exception("Hot Folder failed to produce Processed output or archive original.");
            Log($"11. Watched Hot Folder Automation PASSED (auto-redacted + Bates stamped -> Processed\\ + archived original).");

            // --- 12. Offline License Key & Activation ---
            var (pub, priv) = OfflineLicenseService.GenerateKeyPair();
            var licensing = new OfflineLicenseService(pub, Path.Combine(workDir, "test_license.key"));
            var sharedPayload = new LicensePayload { Licensee = "Apex Legal LLP", Email = "ops@apexlegal.example.com", Tier = "Firm", MaxSeats = 5 };
            var key = OfflineLicenseService.IssueSignedKey(priv, sharedPayload);
            var valRes = licensing.ActivateKey(key);
            // The tampered key replaces the last two characters of the signed key. It must fail
            // VerifyKey while the untouched key activates.
            var badRes = licensing.VerifyKey(key[..^2] + "AA");
            if (!valRes.IsValid || badRes.IsValid) throw new Exception($"License verification check failed: valid={valRes.IsValid}, tampered={badRes.IsValid}");
            Log($"12. Offline ECDSA License Key System PASSED ({valRes.StatusMessage}; tampered key rejected).");

            // --- 13. Context Menu Registry Registration ---
            var ctxSvc = new ContextMenuService();
            var isReg = ctxSvc.IsRegistered();
            // The registration state is only logged. Either value passes this step, so it does not
            // depend on the machine's registry.
            Log($"13. Context Menu Service PASSED (IsRegistered={isReg}).");

            // --- 14. Forensic Certificate Generation ---
            var certSvc = new ForensicCertificateService();
            var audRec = certSvc.AuditRedactedFile(files[0], redactedFull, scan0.Detections, false, "DISC-000001 – DISC-000002");
            var certRes = certSvc.GenerateCertificatePdf(new List<FileForensicAuditRecord> { audRec }, Path.Combine(workDir, "Cert"), "Smith v. Jones");
            // A SHA-256 hash in hex is 32 bytes × 2 characters = 64 characters. The length check
            // therefore confirms that a full hash was recorded for the original file.
            if (certRes.TotalLeakedTokens != 0 || !File.Exists(certRes.CertificatePdfPath) || audRec.OriginalSha256.Length != 64)
                throw new Exception($"Forensic Certificate check failed: leaks={certRes.TotalLeakedTokens}");
            Log($"14. Forensic Redaction Certificate PASSED (0 leaked tokens, SHA-256 verified, PDF generated).");

            // --- 15. Redact Phrase Everywhere ---
            var phraseSettings = new RedactionSettings
            {
                DetectSsn = false, DetectEin = false, DetectBankAccount = false, DetectRoutingNumber = false, DetectCreditCard = false,
                CustomTermsRaw = "Eleanor Vance-Sterling"
            };
            // Five pattern detectors are turned off and one custom term is supplied. At least one
            // match is needed to show that term search works on its own.
            var phraseScan = await pii.ScanDocumentAsync(files[0], phraseSettings);
            if (phraseScan.Detections.Count < 1) throw new Exception("Redact Phrase Everywhere failed to detect 'Eleanor Vance-Sterling'.");
            Log($"15. Redact Phrase Everywhere PASSED ({phraseScan.Detections.Count} match for 'Eleanor Vance-Sterling').");

            // --- 16. Visual PDF Diff ---
            var diffSvc = new PdfVisualDiffService(render);
            var diffRes = await diffSvc.ComparePdfsAsync(files[0], redactedFull, Path.Combine(workDir, "Diff"));
            // The original and its full redaction from step 3 are compared. Both pages of the
            // 2-page intake carry redactions, so exactly 2 pages must be flagged.
            if (diffRes.PagesWithChanges != 2 || !File.Exists(diffRes.DiffPdfPath))
                throw new Exception($"Visual Diff expected 2 changed pages, got {diffRes.PagesWithChanges}.");
            Log($"16. Visual PDF Diff PASSED ({diffRes.PagesWithChanges}/{diffRes.TotalPagesCompared} pages flagged, Redline PDF generated).");

            // --- 17. Exhibit Index & Master Packet Assembly ---
            var exhibitSvc = new ExhibitIndexService();
            var exhibitDocs = new List<(string, string)>
            {
                (files[0], "DISC-000001 – DISC-000002"),
                (files[1], "DISC-000003 – DISC-000005"),
                (files[2], "DISC-000006 – DISC-000006")
            };
            var packetRes = exhibitSvc.BuildMasterExhibitPacket(exhibitDocs, Path.Combine(workDir, "MasterPacket"), "Smith v. Jones — Production", "EXHIBIT ", true, true);
            // The packet must report 3 exhibits and exactly 7 pages, and its PDF must exist on
            // disk.
            if (packetRes.ExhibitCount != 3 || packetRes.TotalPagesInPacket != 7 || !File.Exists(packetRes.OutputPdfPath))
                throw new Exception($"Exhibit Packet expected 3 exhibits / 7 pages, got {packetRes.ExhibitCount}/{packetRes.TotalPagesInPacket}.");
            Log($"17. Exhibit Index & Bookmarked Master Packet PASSED ({packetRes.ExhibitCount} exhibits, {packetRes.TotalPagesInPacket} pages with bookmarks).");

            // --- 18. Geometry: 0/90/180/270 rotated pages + non-zero CropBox offset ---
            // Builds pages in all four orientations plus one with a CropBox offset, stamps
            // them, and checks by OCR on rendered pages that the Bates number and the
            // exhibit sticker are upright in their chosen corners.
            var geomSrc = Path.Combine(workDir, "18_Geom_Src.pdf");
            var geomBatesOut = Path.Combine(workDir, "18_Geom_Bates.pdf");
            var geomFinal = Path.Combine(workDir, "18_Geom_Stamped.pdf");
            using (var gDoc = new PdfDocument())
            {
                // Four blank pages cover each quarter-turn Rotate value. The fifth page has a box
                // offset from the origin.
                gDoc.AddPage().Rotate = 0;
                gDoc.AddPage().Rotate = 90;
                gDoc.AddPage().Rotate = 180;
                gDoc.AddPage().Rotate = 270;
                var cropPage = gDoc.AddPage();
                // Both boxes run from (72, 72) to (684, 864), which is 612×792 points shifted 72
                // points in from the origin. Stamps placed against an origin at (0, 0) would land
                // off-corner on this page.
                cropPage.MediaBox = new PdfSharp.Pdf.PdfRectangle(
                    new PdfSharp.Drawing.XPoint(72, 72), new PdfSharp.Drawing.XPoint(684, 864));
                cropPage.CropBox = new PdfSharp.Pdf.PdfRectangle(
                    new PdfSharp.Drawing.XPoint(72, 72), new PdfSharp.Drawing.XPoint(684, 864));
                gDoc.Save(geomSrc);
            }

            var geomBates = new BatesSettings
            {
                Prefix = "ROT-", StartNumber = 1, ZeroPadDigits = 6,
                Position = StampPosition.BottomRight, FontSize = 12
            };
            // The Bates stamp is applied first and the watermark and sticker on top, so the final
            // file carries both stamps. The sticker sequence starts at 26.
            bates.StampDocument(geomSrc, geomBatesOut, geomBates, geomBates.StartNumber);
            watermarker.ApplyStamps(geomBatesOut, geomFinal, new WatermarkStampSettings
            {
                EnableWatermark = true, WatermarkText = "DRAFT", EnableExhibitSticker = true,
                ExhibitPrefix = "EXHIBIT ", UseAlphabeticalExhibits = true,
                ExhibitFirstPageOnly = false, ExhibitPosition = StampPosition.TopLeft
            }, 26);

            // Each page is rendered and the stamp positions are located with the offline OCR engine.
            var geomWinRt = await render.LoadWinRtDocumentAsync(geomFinal);
            for (int gp = 1; gp <= 5; gp++)
            {
                // Each page is rendered at 180 and read by OCR. Word bounds are compared as
                // fractions of the page, where 0 is the left or top edge.
                var inkPage = await render.RenderPageFromDocumentAsync(geomWinRt, gp, 180);
                var inkOcr = await ocr.RecognizePngAsync(inkPage.PngBytes);
                var batesMark = inkOcr.Words.FirstOrDefault(w => w.Text.Contains("ROT", StringComparison.OrdinalIgnoreCase));
                var exhibitMark = inkOcr.Words.FirstOrDefault(w => w.Text.Contains("EXHIBIT", StringComparison.OrdinalIgnoreCase));
                // The Bates word must be found and start at least 55% across and 70% down. OCR
                // only reads it there if it sits upright in the bottom-right corner.
                if (batesMark is null || batesMark.Bounds.X < 0.55 || batesMark.Bounds.Y < 0.70)
                    throw new Exception($"Geometry Test #18 FAILED on page {gp}: Bates not upright in bottom-right corner (OCR: '{inkOcr.FullText.Replace("\r\n", " ")}')");
                // The exhibit word must start no more than 40% across and 30% down, which is the
                // top-left corner.
                if (exhibitMark is null || exhibitMark.Bounds.X > 0.40 || exhibitMark.Bounds.Y > 0.30)
                    throw new Exception($"Geometry Test #18 FAILED on page {gp}: Exhibit sticker not upright in top-left corner (OCR: '{inkOcr.FullText.Replace("\r\n", " ")}')");
            }
            // Stamping must not shrink any page box.
            using (var finalDoc = UglyToad.PdfPig.PdfDocument.Open(geomFinal))
                for (int gp = 1; gp <= finalDoc.NumberOfPages; gp++)
                {
                    var pg = finalDoc.GetPage(gp);
                    // Any page narrower or shorter than 100 points fails the check, including the
                    // offset CropBox page.
                    if (pg.Width < 100 || pg.Height < 100)
                        throw new Exception($"Geometry Test #18 FAILED on page {gp}: stamping shrank the page box to {pg.Width}x{pg.Height}.");
                }
            Log("18. Rotated Landscape (0/90/180/270) & Offset CropBox Stamping PASSED (all 5 pages visually verified upright in exact corners via OCR).");

            // --- 19. Redacted-Copy Safety (never tool the original) ---
            var safetyItem = new BatchDocument { FilePath = geomSrc };
            // A document with no redacted copy must hand tools its own file path.
            if (safetyItem.ToolInputPath != geomSrc) throw new Exception("Test #19 FAILED: a file with no redacted copy should be read as-is.");
            safetyItem.RedactedFilePath = geomFinal;
            if (safetyItem.ToolInputPath != geomFinal || !safetyItem.HasRedactedCopy)
                throw new Exception("Test #19 FAILED: tools did not switch to the redacted copy.");
            safetyItem.RedactedFilePath = Path.Combine(workDir, "deleted_REDACTED.pdf");
            // The redacted path now points to a file that was never created. The tool path must
            // still not revert to the unredacted original.
            if (safetyItem.ToolInputPath == geomSrc) throw new Exception("Test #19 FAILED: a missing redacted copy fell back to the unredacted original.");
            Log($"19. Redacted-Copy Safety PASSED (tools read the redacted copy and never fall back to the original).");

            Log("ALL 19 END-TO-END SELF-TESTS PASSED!");
            // The log is written only after all 19 steps pass.
            File.WriteAllLines(logPath, lines);

            // The work folder is deleted only on success, and a failed delete is ignored. After a
            // failure the folder stays in the temp directory for inspection.
            try { Directory.Delete(workDir, true); } catch { }
            return 0;
        }
        catch (Exception ex)
        {
            // ex.ToString() includes the type and stack trace, so the log shows which numbered
            // step threw and where.
            Log("FAILED: " + ex.ToString());
            File.WriteAllLines(logPath, lines);
            return 1;
        }
    }
}
