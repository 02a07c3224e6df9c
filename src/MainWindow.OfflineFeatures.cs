/*
 * Runs three batch actions over the queued PDFs from button handlers (password encryption,
 * unlocking, and a multi-step offline pipeline of redaction, OCR, Bates stamping and
 * sanitize/compress), plus readers that turn the settings controls into fresh settings objects.
 * Each handler returns at once while _isBusy is set or the queue is empty, and calls
 * SetBusy(false) in a finally block once it has gone busy. Encryption and unlocking loop on a
 * worker thread and send each document's status changes back through Dispatcher.Invoke. The
 * pipeline stays on the UI thread and awaits each service step in turn, feeding each step's output
 * file into the next. It writes into a fresh timestamped run folder and deletes per-file temp
 * outputs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using VaultPDF.Models;
using VaultPDF.Services;

namespace VaultPDF
{
    public partial class MainWindow
    {
        /// <summary>
        /// Encrypts every queued document with one set of passwords and permissions, writing each
        /// result as NAME_PROTECTED.pdf in the Password_Protected subfolder of the output folder;
        /// the first exception ends the whole batch.
        /// </summary>
        private async void RunEncryptBatch_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy || _documents.Count == 0) return;

            PdfSecurityOptions secOpts = new PdfSecurityOptions
            {
                UserPassword = EncryptUserPwdBox.Password,
                OwnerPassword = EncryptOwnerPwdBox.Password,
                AllowPrint = ChkPermitPrint.IsChecked == true,
                AllowCopyContent = ChkPermitCopy.IsChecked == true,
                AllowModify = ChkPermitModify.IsChecked == true
            };

            // Both passwords blank means there is nothing to protect with, so the run stops before
            // any folder or status change; whitespace-only counts as blank.
            if (string.IsNullOrWhiteSpace(secOpts.UserPassword) && string.IsNullOrWhiteSpace(secOpts.OwnerPassword))
            {
                MessageBox.Show("Enter a User Password or Owner Password first.", "VaultPDF", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string outDir = Path.Combine(_outputFolder, "Password_Protected");
            Directory.CreateDirectory(outDir);

            // A true result returns here, before SetBusy, so this early exit never leaves the busy
            // flag set.
            if (BlockIfRedactionOutOfDate()) return;

            SetBusy(true, "Encrypting PDFs locally..." + RedactedCopyNote());
            // Written on the worker thread for each file and read in the catch on the UI thread
            // after the await, so the catch knows which document was being encrypted when the
            // exception surfaced.
            BatchDocument? current = null;
            try
            {
                await Task.Run(() =>
                {
                    for (int i = 0; i < _documents.Count; i++)
                    {
                        BatchDocument doc = _documents[i];
                        current = doc;
                        // Invoke is synchronous, so the document shows Processing before its
                        // encryption starts. Progress is the share already done: with 4 files, the
                        // third (i = 2) reports 2 / 4 * 100 = 50.
                        Dispatcher.Invoke(() =>
                        {
                            doc.Status = DocumentStatus.Processing;
                            doc.StatusMessage = "Encrypting...";
                            UpdateProgress((double)i / _documents.Count * 100);
                        });

                        string outFile = Path.Combine(outDir, Path.GetFileNameWithoutExtension(doc.FileName) + "_PROTECTED.pdf");
                        // Reads doc.ToolInputPath rather than FilePath, the same input the
                        // pipeline uses when it is not redacting.
                        PdfSecurityResult res = _securityService.EncryptPdf(doc.ToolInputPath, outFile, secOpts);

                        Dispatcher.Invoke(() =>
                        {
                            doc.LastOutputPath = res.OutputPath;
                            doc.Status = DocumentStatus.Completed;
                            doc.StatusMessage = "Password protected";
                        });
                    }
                });
                // Reached only when every file succeeded, since any exception skips straight to
                // the catch.
                UpdateProgress(100);
                SetStatus($"Encrypted {_documents.Count} PDF(s) into {outDir}");
                MessageBox.Show($"Password protection applied to {_documents.Count} PDF(s).\n\nOutput folder: {outDir}", "VaultPDF — Encryption Complete", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // The file that stopped the batch is marked failed, as the pipeline marks its own.
                if (current?.Status == DocumentStatus.Processing)
                {
                    current.Status = DocumentStatus.Error;
                    current.StatusMessage = "Encryption failed: " + ex.Message;
                }
                MessageBox.Show("Encryption failed: " + ex.Message, "VaultPDF", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Unlocks either the selected document alone or, when none is selected, every queued
        /// document, all with one password, then adds the unlocked copies to the queue.
        /// </summary>
        private async void RunUnlockBatch_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy || _documents.Count == 0) return;

            string pwd = UnlockPwdBox.Password;
            string outDir = Path.Combine(_outputFolder, "Unlocked");
            Directory.CreateDirectory(outDir);

            if (BlockIfRedactionOutOfDate()) return;

            SetBusy(true, "Unlocking protected PDFs locally..." + RedactedCopyNote());
            // These two are filled on the worker thread and only read after the await returns.
            int unlockedCount = 0;
            List<string> unlockedPaths = new List<string>();
            try
            {
                await Task.Run(() =>
                {
                    // ToList copies the queue, so the loop walks a fixed list while the queue
                    // itself grows later when AddPdfFilesAsync adds the unlocked copies.
                    List<BatchDocument> targets = _selectedDocument == null ? _documents.ToList() : new List<BatchDocument> { _selectedDocument };
                    foreach (var doc in targets)
                    {
                        string outFile = Path.Combine(outDir, Path.GetFileNameWithoutExtension(doc.FileName) + "_UNLOCKED.pdf");
                        // An exception here leaves the loop, so later files are not tried and
                        // AddPdfFilesAsync below is skipped; copies already written stay in the
                        // Unlocked folder but are not queued.
                        PdfSecurityResult res = _securityService.UnlockPdf(doc.ToolInputPath, outFile, pwd);
                        unlockedPaths.Add(res.OutputPath);
                        unlockedCount++;
                        Dispatcher.Invoke(() =>
                        {
                            doc.LastOutputPath = res.OutputPath;
                            doc.Status = DocumentStatus.Completed;
                            doc.StatusMessage = "Unlocked copy saved";
                        });
                    }
                });

                // Automatically add the unlocked version to the Batch Queue so users can immediately redact/split the unlocked file!
                await AddPdfFilesAsync(unlockedPaths);
                UpdateProgress(100);
                SetStatus($"Unlocked {unlockedCount} PDF(s) and added unlocked copies to the queue.");
                MessageBox.Show($"Unlocked {unlockedCount} PDF(s) and added the unlocked copies to your Batch Queue for redaction/splitting!\n\nOutput folder: {outDir}", "VaultPDF — Unlock Complete", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // The same message is shown for any exception from the unlock loop or from queuing
                // the copies.
                MessageBox.Show("Could not unlock PDF (check password): " + ex.Message, "VaultPDF", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Sends each queued document through the enabled steps in a fixed order (redact, OCR,
        /// Bates, sanitize/compress), each step reading the previous step's output, and leaves one
        /// NAME_PROCESSED.pdf per finished file in a new run folder. It runs on the UI thread and
        /// awaits the async services, so status fields are set directly.
        /// </summary>
        private async void RunPipeline_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy || _documents.Count == 0) return;

            bool doRedact = PipeAutoRedact.IsChecked == true;
            bool doOcr = PipeOcr.IsChecked == true;
            bool doBates = PipeBates.IsChecked == true;
            bool doCompress = PipeCompress.IsChecked == true;
            bool doAudit = PipeAuditCsv.IsChecked == true;

            // The audit checkbox alone is not a step: it only reports on what the other steps did.
            if (!doRedact && !doOcr && !doBates && !doCompress)
            {
                MessageBox.Show("Select at least one pipeline step.", "VaultPDF", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!doRedact && BlockIfRedactionOutOfDate()) return;

            SetBusy(true, "Running full offline batch pipeline..." + (doRedact ? "" : RedactedCopyNote()));
            // The folder name carries the time to the second, so each run gets its own folder and
            // earlier output is not overwritten.
            string runFolder = Path.Combine(_outputFolder, $"Production_Batch_{DateTime.Now:yyyyMMdd_HHmmss}");
            Directory.CreateDirectory(runFolder);

            RedactionSettings redactSettings = ReadRedactionSettings();
            // Turning on pipeline OCR also turns on re-OCR inside redaction, whatever the
            // redaction tab's checkbox says; ReadRedactionSettings returns a new object, so the
            // tab's own controls are not changed.
            if (doOcr) redactSettings.ReOcrAfterRedaction = true;

            BatesSettings batesSettings = ReadBatesSettings();
            OcrSettings ocrSettings = ReadOcrSettings();
            SanitizeCompressSettings compressSettings = ReadSanitizeCompressSettings();

            // Running Bates number for the batch: starts at StartNumber, takes each stamp's next
            // number, and is rolled back when a file fails.
            int batesCounter = batesSettings.StartNumber;
            List<AuditLogEntry> auditEntries = new();
            int totalRedactions = 0;
            List<string> failedFiles = new();
            // Set only when a Bates run breaks off; it switches the final message from "others
            // finished" to "stopped at".
            string? stoppedAtFile = null;

            try
            {
                // Files process one after another. A failed file never stops the rest (unless Bates is on —
                // Bates numbers must march in order, so one bad file would scramble them).
                for (int i = 0; i < _documents.Count; i++)
                {
                    BatchDocument doc = _documents[i];
                    doc.Status = DocumentStatus.Processing;
                    // Same formula as the encryption handler: the fraction of files finished
                    // before this one.
                    UpdateProgress((double)i / _documents.Count * 100);

                    // Intermediate outputs of this file only; the finally below deletes them
                    // whether the file succeeded or failed.
                    List<string> tempFiles = new();
                    // Snapshot of the counter before this file, restored by the catch block below.
                    int counterBeforeDoc = batesCounter;
                    try
                    {
                        // With redaction on, the pipeline reads doc.FilePath. That is also why the
                        // out-of-date check and the redacted-copy note above apply only when
                        // redaction is off.
                        string workingPdf = doRedact ? doc.FilePath : doc.ToolInputPath;
                        string baseName = Path.GetFileNameWithoutExtension(doc.FileName);
                        string finalPath = Path.Combine(runFolder, baseName + "_PROCESSED.pdf");

                        // 1. Redaction
                        if (doRedact)
                        {
                            doc.StatusMessage = "Pipeline: Scanning & Redacting...";
                            // An existing redaction list, from an earlier scan or manual review,
                            // is used as it stands; only a document with no redactions is scanned
                            // here, and the scan's detections become its list.
                            if (doc.Redactions.Count == 0)
                            {
                                PiiScanResult scan = await _piiService.ScanDocumentAsync(workingPdf, redactSettings);
                                foreach (var r in scan.Detections) doc.Redactions.Add(r);

                                doc.IsScannedDocument = scan.UsedOcrFallback;
                                doc.NotifyRedactionCountsChanged();
                            }

                            string step1Out = Path.Combine(runFolder, "_tmp1_" + baseName + ".pdf");
                            var redResult = await _redactionService.ApplyRedactionsAsync(workingPdf, step1Out, doc.Redactions.ToList(), redactSettings);
                            workingPdf = redResult.OutputPath;
                            // step1Out is temporary, but the copy into the Redacted folder below
                            // is made before the finally deletes it.
                            tempFiles.Add(step1Out);
                            totalRedactions += redResult.RedactionsApplied;

                            // Also export clean copy to Redacted folder
                            string redFolder = Path.Combine(_outputFolder, "Redacted");
                            Directory.CreateDirectory(redFolder);
                            string redFilePath = Path.Combine(redFolder, baseName + "_REDACTED.pdf");
                            // Overwrite is true, so rerunning replaces an earlier _REDACTED.pdf of
                            // the same name.
                            File.Copy(step1Out, redFilePath, true);
                            doc.RedactedFilePath = redFilePath;
                        }

                        // 2. Offline OCR
                        if (doOcr)
                        {
                            // OCR is skipped when redaction ran with FlattenAllPages on; otherwise
                            // it runs on whatever the current working file is.
                            if (!doRedact || !redactSettings.FlattenAllPages)
                            {
                                doc.StatusMessage = "Pipeline: Offline OCR...";
                                // These three override the OCR tab: pages that already have text
                                // are skipped, a searchable PDF is always requested, and no text
                                // sidecar is written.
                                ocrSettings.SkipPagesWithExistingText = true;
                                ocrSettings.CreateSearchablePdf = true;
                                ocrSettings.ExportTextSidecar = false;
                                var ocrRes = await _ocrExportService.RunOcrAsync(workingPdf, runFolder, ocrSettings);
                                // With no searchable PDF path returned, workingPdf stays as it was
                                // and the next step reads the previous output.
                                if (!string.IsNullOrEmpty(ocrRes.SearchablePdfPath))
                                {
                                    workingPdf = ocrRes.SearchablePdfPath;
                                    // The OCR output sits in the run folder and is treated as
                                    // temporary; the final file is written or copied from it
                                    // before cleanup runs.
                                    tempFiles.Add(workingPdf);
                                }
                            }
                        }

                        // 3. Bates Stamp
                        string batesRange = "—";
                        if (doBates)
                        {
                            doc.StatusMessage = "Pipeline: Bates Stamping...";
                            // Continuous numbering starts this file at the running counter, that
                            // is, the NextCounterNumber the previous stamp returned; otherwise
                            // every file restarts at StartNumber.
                            int docStartNumber = batesSettings.ContinuousAcrossBatch ? batesCounter : batesSettings.StartNumber;
                            // When compression follows, Bates writes a temp file; otherwise its
                            // output is already the final file.
                            string batesOut = doCompress ? Path.Combine(runFolder, "_tmp3_" + baseName + ".pdf") : finalPath;

                            BatesStampResult stampRes = _batesService.StampDocument(workingPdf, batesOut, batesSettings, docStartNumber);
                            // The counter follows the stamp result even when ContinuousAcrossBatch
                            // is off, so the value saved and shown at the end is the one after the
                            // last stamped file.
                            batesCounter = stampRes.NextCounterNumber;
                            // A result with no first stamp shows a dash, the same placeholder used
                            // when Bates is off.
                            batesRange = string.IsNullOrEmpty(stampRes.FirstStamp) ? "—" : stampRes.FirstStamp + " – " + stampRes.LastStamp;
                            doc.BatesRange = batesRange;

                            workingPdf = batesOut;
                            if (batesOut != finalPath) tempFiles.Add(batesOut);
                        }

                        // 4. Sanitize & Compress
                        if (doCompress)
                        {
                            doc.StatusMessage = "Pipeline: Sanitizing & Compressing...";
                            // If previous steps produced batesOut, that was used. If only compress, sanitize workingPdf to finalPath
                            var sanRes = await _sanitizeService.SanitizeAndCompressAsync(workingPdf, finalPath, compressSettings);
                            workingPdf = sanRes.OutputPath;
                        }
                        else if (workingPdf != finalPath)
                        {
                            // Reached when no step wrote finalPath, as with redaction or OCR but
                            // neither Bates nor compression. When Bates wrote finalPath,
                            // workingPdf already equals it and no copy is made.
                            File.Copy(workingPdf, finalPath, true);
                        }

                        // 5. Append to Audit log
                        if (doRedact)
                        {
                            // One audit row per enabled redaction, so a file with no enabled
                            // redactions adds no rows; each row carries the file's Bates range and
                            // final path.
                            foreach (var r in doc.Redactions.Where(x => x.IsEnabled))
                            {
                                auditEntries.Add(new AuditLogEntry
                                {
                                    FileName = doc.FileName,
                                    Action = "Pipeline_Redact",
                                    PageNumber = r.PageNumber,
                                    Category = r.CategoryDisplay,
                                    ReasonCode = r.ReasonCode,
                                    MaskedPreview = r.MaskedPreview,
                                    IsPartialLast4 = redactSettings.KeepLast4Digits && r.SupportsKeepLast4,
                                    DetectionSource = r.SourceBadge,
                                    BatesRange = batesRange,
                                    OutputPath = finalPath
                                });
                            }
                        }
                        else if (doBates)
                        {
                            // Without redaction, a Bates run logs a single row per file, with
                            // PageNumber holding the page count. OCR or compression alone add no
                            // rows.
                            auditEntries.Add(new AuditLogEntry
                            {
                                FileName = doc.FileName,
                                Action = "Pipeline_Bates",
                                PageNumber = doc.PageCount,
                                Category = "Bates",
                                BatesRange = batesRange,
                                OutputPath = finalPath
                            });
                        }

                        doc.LastOutputPath = finalPath;
                        doc.Status = DocumentStatus.Completed;
                        doc.StatusMessage = $"Done · {doc.ActiveRedactionCount} redacted";
                        // Saved after each finished file, so a later failure or break still leaves
                        // the number after the last successful stamp.
                        if (doBates) PersistNextBatesNumber(batesCounter);
                    }
                    catch (Exception ex)
                    {
                        // Undoes any advance the failed file made, so the number shown and saved
                        // does not skip past the failed file.
                        batesCounter = counterBeforeDoc;
                        doc.Status = DocumentStatus.Error;
                        doc.StatusMessage = "Pipeline failed: " + ex.Message;
                        failedFiles.Add(doc.FileName + " — " + ex.Message);

                        if (doBates)
                        {
                            stoppedAtFile = doc.FileName;
                            break;
                        }
                    }
                    finally
                    {
                        foreach (var tmp in tempFiles)
                        {
                            // Delete errors are swallowed so a locked temp file cannot replace the
                            // file's real outcome or stop the loop.
                            if (File.Exists(tmp)) try { File.Delete(tmp); } catch { }
                        }
                    }
                }

                // 6. Export Privilege Log if requested
                string? csvFile = null, htmlFile = null;
                // Export also runs after failures and with an empty list; rows exist only for
                // files that reached step 5.
                if (doAudit)
                {
                    string title = _activePreset != null ? "Privilege & Redaction Log — " + _activePreset.Name : "Privilege & Redaction Log";
                    (csvFile, htmlFile) = _auditService.ExportPrivilegeLog(auditEntries, runFolder, title);
                }

                UpdateProgress(100);

                // Any failure ends with this warning and an early return; SetBusy(false) still
                // runs in the finally.
                if (failedFiles.Count > 0)
                {
                    string why = stoppedAtFile != null
                        ? $"The pipeline stopped at '{stoppedAtFile}' so Bates numbers stay in order.\n\n"
                        : $"{failedFiles.Count} file(s) failed (marked red in the list). The others finished normally.\n\n";

                    MessageBox.Show(why + "• " + string.Join("\n• ", failedFiles) +
                        (doBates ? "\n\nNext Bates number saved: " + batesSettings.FormatNumber(batesCounter) : "") +
                        "\n\nFix or remove the failed file, take finished files out of the list, then run it again.", "VaultPDF — Pipeline Problem", MessageBoxButton.OK, MessageBoxImage.Warning);

                    SetStatus("Pipeline finished with problems. Output so far: " + runFolder);
                    return;
                }

                SetStatus($"Batch Pipeline complete! {_documents.Count} PDF(s) processed offline into {runFolder}");
                MessageBox.Show($"Full Offline Batch Pipeline Complete!\n\n" +
                                $"• Documents processed: {_documents.Count}\n" +
                                $"• Forensic redactions burned: {totalRedactions}\n" +
                                (doBates ? $"• Next Bates saved to preset: {batesSettings.FormatNumber(batesCounter)}\n" : "") +
                                $"• Output folder: {runFolder}\n" +
                                (csvFile != null ? $"• Privilege Log CSV: {Path.GetFileName(csvFile)}\n• Printable HTML Log: {Path.GetFileName(htmlFile)}" : ""),
                                "VaultPDF — Batch Pipeline Complete", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Reached only by errors outside the per-file catch, such as exporting the log or
                // showing the messages.
                MessageBox.Show("Pipeline error: " + ex.Message, "VaultPDF", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SetBusy(false);
            }
        }

        #region Bindings readers

        /// <summary>
        /// Builds redaction settings fresh from the controls on each call; two values are fixed
        /// rather than read: scanned pages are OCRed during scanning, and flattening uses 200 DPI.
        /// </summary>
        private RedactionSettings ReadRedactionSettings()
        {
            // ShowLabel is true when the label box holds non-whitespace text or reason stamping is
            // on; the combo's default reason code applies only when nothing is selected.
            return new RedactionSettings
            {
                DetectSsn = ChkSsn.IsChecked == true,
                DetectEin = ChkEin.IsChecked == true,
                DetectBankAccount = ChkBankAccount.IsChecked == true,
                DetectRoutingNumber = ChkRouting.IsChecked == true,
                DetectCreditCard = ChkCreditCard.IsChecked == true,
                DetectDob = ChkDob.IsChecked == true,
                DetectPhone = ChkPhone.IsChecked == true,
                DetectEmail = ChkEmail.IsChecked == true,
                CustomTermsRaw = CustomTermsTextBox.Text,
                KeepLast4Digits = ChkKeepLast4.IsChecked == true,
                DefaultReasonCode = DefaultReasonCodeCombo.SelectedItem?.ToString() ?? "PII / FRCP 5.2",
                StampReasonCodeOnBar = ChkStampReasonOnBar.IsChecked == true,
                FillColorHex = GetSelectedRedactionColorHex(),
                LabelText = RedactionLabelBox.Text.Trim(),
                ShowCategoryInLabel = ChkShowCategoryLabel.IsChecked == true,
                ShowLabel = !string.IsNullOrWhiteSpace(RedactionLabelBox.Text) || ChkStampReasonOnBar.IsChecked == true,
                ReOcrAfterRedaction = ChkReOcrAfterRedact.IsChecked == true,
                ScrubMetadata = ChkScrubMetadata.IsChecked == true,
                FlattenAllPages = ChkFlattenAllPages.IsChecked == true,
                AutoOcrScannedPagesDuringScan = true,
                FlattenDpi = 200
            };
        }

        private string GetSelectedRedactionColorHex()
        {
            // The selected item's Tag holds the hex color; no selection or no Tag falls back to
            // #000000.
            return (RedactionColorCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "#000000";
        }

        private BatesSettings ReadBatesSettings()
        {
            // A missing Tag gives "BottomRight", and a Tag that names no StampPosition also ends
            // as BottomRight.
            var posTag = (BatesPositionCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "BottomRight";
            if (!Enum.TryParse(posTag, out StampPosition pos)) pos = StampPosition.BottomRight;

            // The confidentiality label goes to the position paired with the Bates stamp: left and
            // right corners swap, BottomCenter moves to TopCenter, and any other value, such as
            // TopCenter, becomes BottomCenter.
            StampPosition confPos = pos switch
            {
                StampPosition.BottomRight => StampPosition.BottomLeft,
                StampPosition.BottomLeft => StampPosition.BottomRight,
                StampPosition.BottomCenter => StampPosition.TopCenter,
                StampPosition.TopRight => StampPosition.TopLeft,
                StampPosition.TopLeft => StampPosition.TopRight,
                _ => StampPosition.BottomCenter
            };

            // Number boxes parse with fallbacks and clamps: start "abc" gives 1, "-5" gives 0;
            // digits "20" gives 12, "0" gives 1, unparsable gives 6; font size is clamped to 6–24
            // (default 10.5); margin to 8–72 points (default 24).
            return new BatesSettings
            {
                Prefix = BatesPrefixBox.Text ?? string.Empty,
                Suffix = BatesSuffixBox.Text ?? string.Empty,
                StartNumber = int.TryParse(BatesStartBox.Text, out int s) ? Math.Max(0, s) : 1,
                ZeroPadDigits = int.TryParse(BatesDigitsBox.Text, out int d) ? Math.Clamp(d, 1, 12) : 6,
                Position = pos,
                FontFamily = (BatesFontCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "Courier New",
                FontSize = double.TryParse(BatesFontSizeBox.Text, out double fs) ? Math.Clamp(fs, 6, 24) : 10.5,
                MarginPoints = double.TryParse(BatesMarginBox.Text, out double m) ? Math.Clamp(m, 8, 72) : 24,
                DrawWhiteBackgroundPill = ChkBatesPill.IsChecked == true,
                ContinuousAcrossBatch = ChkBatesContinuous.IsChecked == true,
                SkipFirstPage = ChkBatesSkipFirst.IsChecked == true,
                IncludeConfidentialityLabel = ChkConfLabel.IsChecked == true,
                ConfidentialityLabel = ConfLabelBox.Text ?? string.Empty,
                ConfidentialityPosition = confPos
            };
        }

        private OcrSettings ReadOcrSettings()
        {
            // No selection or no Tag gives en-US.
            string langTag = (OcrLanguageCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "en-US";
            // The Tag is parsed as the render DPI; no selection or a non-numeric Tag gives 200.
            // The pipeline overrides three of the flags below.
            int dpi = int.TryParse((OcrDpiCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString(), out int val) ? val : 200;

            return new OcrSettings
            {
                LanguageTag = langTag,
                RenderDpi = dpi,
                CreateSearchablePdf = ChkOcrSearchablePdf.IsChecked == true,
                ExportTextSidecar = ChkOcrTxtSidecar.IsChecked == true,
                SkipPagesWithExistingText = ChkOcrSkipExisting.IsChecked == true
            };
        }

        private SplitSettings ReadSplitSettings()
        {
            var modeTag = (SplitModeCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "EveryNPages";
            // The return value is ignored: a Tag that does not parse leaves mode at the enum's
            // default value.
            Enum.TryParse(modeTag, out SplitMode mode);

            // EveryNPages is at least 1, with 1 when unparsable; the blank threshold is not
            // clamped and is 0.45 when unparsable; the text fallbacks apply only when Text is
            // null.
            return new SplitSettings
            {
                Mode = mode,
                EveryNPages = int.TryParse(SplitEveryNBox.Text, out int n) ? Math.Max(1, n) : 1,
                RangesExpression = SplitRangesBox.Text ?? "1-2, 3-end",
                ExtractPagesExpression = SplitExtractBox.Text ?? "1",
                MergedOutputFileName = MergeFileNameBox.Text ?? "Combined_Production_Packet.pdf",
                BlankPageThresholdPercent = double.TryParse(BlankThresholdBox.Text, out double t) ? t : 0.45,
                SeparatorKeywords = SeparatorKeywordsBox.Text ?? "VAULTPDF BATCH SEPARATOR, ---SPLIT---",
                DiscardSeparatorPages = ChkDiscardSeparators.IsChecked == true
            };
        }

        #endregion
    }
}
