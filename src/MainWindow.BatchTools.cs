/*
 * Handles the main window's batch tool buttons. It edits the selected document's redaction list,
 * exports a privilege log, and runs redaction, Bates stamping, OCR, split/merge and
 * sanitize/compress over every loaded document. Each batch handler has the same shape: it returns
 * if busy or the list is empty, reads that tool's settings, creates a subfolder of _outputFolder,
 * calls SetBusy(true), walks _documents updating Status, StatusMessage and progress, then reports
 * and calls SetBusy(false) in finally. Bates, OCR, split/merge and sanitize read ToolInputPath and
 * first consult BlockIfRedactionOutOfDate, while redaction reads the original FilePath. Redaction,
 * Bates, OCR and sanitize record their result in LastOutputPath, which the privilege log then uses
 * as each row's output path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using VaultPDF.Models;
using VaultPDF.Services;

namespace VaultPDF;

public partial class MainWindow : Window
{
    /// <summary>
    /// Removes one redaction row. The clicked button's Tag carries the redaction's Guid, so a
    /// sender that is not a Button, or a Tag that is not a Guid, is ignored.
    /// </summary>
    private void DeleteRedactionItem_Click(object? sender, RoutedEventArgs e)
    {
        if (_selectedDocument is null || sender is not Button btn || btn.Tag is not Guid id) return;
        var redaction = _selectedDocument.Redactions.FirstOrDefault(r => r.Id == id);
        // An id that is no longer in the list does nothing at all, and no undo snapshot is taken
        // for it.
        if (redaction is not null)
        {
            // The snapshot is pushed before the removal, so it is taken while this redaction is
            // still in the list.
            PushUndoSnapshot(_selectedDocument);
            _selectedDocument.Redactions.Remove(redaction);
            _selectedDocument.NotifyRedactionCountsChanged();
            // The header count is rebuilt from the list after removal; for example, 5 items become
            // "DETECTED ITEMS (4)".
            DetectionsHeaderText.Text = $"DETECTED ITEMS ({_selectedDocument.Redactions.Count})";
            RedrawOverlays();
            // The after-preview refresh runs only while the before/after toggle is on. It is
            // started without awaiting, so the click handler returns at once.
            if (BeforeAfterToggle.IsChecked == true) _ = RefreshAfterVerificationPreviewAsync();
        }
    }

    /// <summary>
    /// Turns on every redaction of the selected document as one step: a single snapshot precedes
    /// the whole loop rather than one per item.
    /// </summary>
    private void EnableAllRedactions_Click(object? sender, RoutedEventArgs e)
    {
        if (_selectedDocument is null) return;
        PushUndoSnapshot(_selectedDocument);
        foreach (var r in _selectedDocument.Redactions) r.IsEnabled = true;
        _selectedDocument.NotifyRedactionCountsChanged();
        RedrawOverlays();
        if (BeforeAfterToggle.IsChecked == true) _ = RefreshAfterVerificationPreviewAsync();
    }

    /// <summary>
    /// Mirror of the enable handler with IsEnabled set to false. Unlike the delete handler, the
    /// redactions stay in the list and can be turned back on.
    /// </summary>
    private void DisableAllRedactions_Click(object? sender, RoutedEventArgs e)
    {
        if (_selectedDocument is null) return;
        PushUndoSnapshot(_selectedDocument);
        foreach (var r in _selectedDocument.Redactions) r.IsEnabled = false;
        _selectedDocument.NotifyRedactionCountsChanged();
        RedrawOverlays();
        if (BeforeAfterToggle.IsChecked == true) _ = RefreshAfterVerificationPreviewAsync();
    }

    /// <summary>
    /// Builds a privilege log across all loaded documents from their currently enabled redactions,
    /// without applying any redaction.
    /// </summary>
    private void ExportPrivilegeLog_Click(object? sender, RoutedEventArgs e)
    {
        if (_documents.Count == 0) return;

        // The Last-4 flag is read from the checkbox now, so it reflects the current setting rather
        // than the one in effect when files were redacted. A row is marked partial only when the
        // redaction also reports SupportsKeepLast4.
        bool keepLast4 = ChkKeepLast4.IsChecked == true;
        var entries = new List<AuditLogEntry>();

        foreach (var doc in _documents)
        {
            // Disabled redactions are left out, so a document with none enabled adds no rows. The
            // export below still runs when the list ends up empty.
            foreach (var r in doc.Redactions.Where(x => x.IsEnabled))
            {
                // OutputPath falls back to the source FilePath when no tool has yet set
                // LastOutputPath for the document.
                entries.Add(new AuditLogEntry
                {
                    FileName = doc.FileName,
                    Action = "Redaction",
                    PageNumber = r.PageNumber,
                    Category = r.CategoryDisplay,
                    ReasonCode = r.ReasonCode,
                    MaskedPreview = r.MaskedPreview,
                    IsPartialLast4 = keepLast4 && r.SupportsKeepLast4,
                    DetectionSource = r.SourceBadge,
                    BatesRange = doc.BatesRange,
                    OutputPath = doc.LastOutputPath ?? doc.FilePath
                });
            }
        }

        string logDir = Path.Combine(_outputFolder, "Privilege_Logs");
        // The active preset's name, when one is set, is appended to the log title after a dash.
        string logTitle = _activePreset is not null ? $"Privilege & Redaction Log — {_activePreset.Name}" : "Privilege & Redaction Log";
        // The service returns two paths, a CSV and an HTML copy written under Privilege_Logs; only
        // their file names are shown to the user.
        var (csvPath, htmlPath) = _auditService.ExportPrivilegeLog(entries, logDir, logTitle);

        SetStatus($"Exported Privilege & Redaction Log ({entries.Count} entries).");
        MessageBox.Show(
            $"Legal Privilege & Redaction Log exported ({entries.Count} entries):\n\n" +
            $"• Excel CSV: {Path.GetFileName(csvPath)}\n" +
            $"• Printable HTML: {Path.GetFileName(htmlPath)}\n" +
            $"• Folder: {logDir}",
            "VaultPDF — Privilege Log Exported", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Redacts every loaded document into _outputFolder/Redacted and can audit each output. It then
    /// writes a privilege log and, if any audits ran, a certificate.
    /// </summary>
    private async void RunRedactionBatch_Click(object? sender, RoutedEventArgs e)
    {
        if (_isBusy || _documents.Count == 0) return;
        // SetBusy(true) comes after the guard; the finally block at the end is the single place
        // that resets it.
        SetBusy(true, "Applying forensic redactions offline...");

        // Settings are read once before the loop, so changing options during the run does not
        // affect files still pending.
        var settings = ReadRedactionSettings();
        string outDir = Path.Combine(_outputFolder, "Redacted");
        Directory.CreateDirectory(outDir);

        var auditEntries = new List<AuditLogEntry>();
        var forensicRecords = new System.Collections.Generic.List<FileForensicAuditRecord>();
        // totalApplied sums RedactionsApplied only from files that succeeded. failedFiles collects
        // "name — message" lines for the warning box.
        int totalApplied = 0;
        var failedFiles = new System.Collections.Generic.List<string>();

        try
        {
            for (int i = 0; i < _documents.Count; i++)
            {
                var doc = _documents[i];
                doc.Status = DocumentStatus.Processing;
                doc.StatusMessage = "Redacting & flattening...";
                // Progress is the share of files already started: with 4 files it reads 0, 25, 50
                // and 75, and 100 is set after the loop.
                UpdateProgress(((double)i / _documents.Count) * 100.0);

                try
                {
                    // A document with an empty redaction list, including one emptied by hand, is
                    // scanned here and its detections added before applying. This way a file that
                    // was never reviewed still gets redacted.
                    if (doc.Redactions.Count == 0)
                    {
                        var scan = await _piiService.ScanDocumentAsync(doc.FilePath, settings);
                        foreach (var item in scan.Detections) doc.Redactions.Add(item);
                        doc.NotifyRedactionCountsChanged();
                    }

                    string outputPath = Path.Combine(outDir, Path.GetFileNameWithoutExtension(doc.FileName) + "_REDACTED.pdf");
                    // The full redaction list is passed as a ToList copy, disabled entries
                    // included; the audit rows below use only the enabled ones.
                    var result = await _redactionService.ApplyRedactionsAsync(doc.FilePath, outputPath, doc.Redactions.ToList(), settings);

                    // The forensic audit runs only when the certificate box is ticked. It compares
                    // the source with result.OutputPath, using the same Last-4 setting and the
                    // document's Bates range.
                    if (ChkGenerateForensicCert.IsChecked == true)
                    {
                        doc.StatusMessage = "Running post-redaction forensic audit...";
                        var forensicRec = _certificateService.AuditRedactedFile(
                            doc.FilePath,
                            result.OutputPath,
                            doc.Redactions.ToList(),
                            settings.KeepLast4Digits,
                            doc.BatesRange
                        );
                        forensicRecords.Add(forensicRec);
                    }

                    // Both output paths are set only after the apply step and the optional audit
                    // succeed. A file that throws before here keeps its previous paths.
                    doc.LastOutputPath = result.OutputPath;
                    doc.RedactedFilePath = result.OutputPath;
                    doc.Status = DocumentStatus.Completed;
                    doc.StatusMessage = settings.KeepLast4Digits
                        ? $"Redacted ({result.RedactionsApplied} bars · Last-4 kept)"
                        : $"Redacted ({result.RedactionsApplied} bars burned)";

                    totalApplied += result.RedactionsApplied;

                    // Audit rows are added only after the file succeeded. Failed files therefore
                    // appear in the warning box but not in the privilege log.
                    foreach (var r in doc.Redactions.Where(x => x.IsEnabled))
                    {
                        auditEntries.Add(new AuditLogEntry
                        {
                            FileName = doc.FileName,
                            Action = "ForensicRedact",
                            PageNumber = r.PageNumber,
                            Category = r.CategoryDisplay,
                            ReasonCode = r.ReasonCode,
                            MaskedPreview = r.MaskedPreview,
                            IsPartialLast4 = settings.KeepLast4Digits && r.SupportsKeepLast4,
                            DetectionSource = r.SourceBadge,
                            BatesRange = doc.BatesRange,
                            OutputPath = result.OutputPath
                        });
                    }
                }
                catch (Exception docEx)
                {
                    // This file could NOT be redacted (locked / encrypted / no text).
                    // We must NOT leave it looking like a finished file — that would
                    // silently mix an un-redacted original in with redacted ones, which
                    // is a huge liability for a legal firm. Mark it as failed and keep
                    // going with the remaining files.
                    doc.Status = DocumentStatus.Error;
                    // The exception message is kept both on the document row and in failedFiles,
                    // which feeds the summary shown after the loop.
                    doc.StatusMessage = "Redaction failed: " + docEx.Message;
                    failedFiles.Add(doc.FileName + " — " + docEx.Message);
                }
            }

            string presetName = _activePreset?.Name ?? "Offline Batch Redaction";
            // The privilege log goes into the Redacted folder itself. It is written even when
            // every file failed, in which case it has no entries.
            var (csvPath, htmlPath) = _auditService.ExportPrivilegeLog(auditEntries, outDir, "Privilege Log — " + presetName);

            // A certificate is generated only when at least one forensic record exists. Otherwise
            // certResult stays null and the leak parts of the status text and summary are left
            // out.
            var certResult = forensicRecords.Count > 0
                ? _certificateService.GenerateCertificatePdf(forensicRecords, outDir, presetName)
                : null;

            UpdateProgress(100.0);
            SetStatus(
                $"Forensic redaction complete! {totalApplied} burned" +
                (certResult != null ? $" · Verified {certResult.TotalLeakedTokens} leaks." : ".")
            );

            // The failure warning is shown before the completion summary. The summary counts
            // successes as total minus failed, so 10 files with 2 failures reads "8 of 10".
            if (failedFiles.Count > 0)
            {
                MessageBox.Show(
                    $"{failedFiles.Count} file(s) could NOT be redacted (marked red in the list):\n\n• " +
                    string.Join("\n• ", failedFiles) +
                    "\n\nDo not send those files. The other files were redacted normally.",
                    "VaultPDF — Some Files Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            MessageBox.Show(
                $"Forensic redaction complete for {_documents.Count - failedFiles.Count} of {_documents.Count} PDF(s).\n\n" +
                $"• Redactions burned: {totalApplied}" +
                (settings.KeepLast4Digits ? " (FRCP 5.2 Last-4 Visible)" : "") + "\n" +
                (certResult != null ? $"• Forensic Self-Audit: {(certResult.TotalLeakedTokens == 0 ? "VERIFIED 0 LEAKED PII TOKENS" : $"{certResult.TotalLeakedTokens} flagged")}\n" + $"• Forensic Certificate PDF: {Path.GetFileName(certResult.CertificatePdfPath)}\n" : "") +
                $"• Privilege Log CSV: {Path.GetFileName(csvPath)}\n" +
                $"• Printable HTML Log: {Path.GetFileName(htmlPath)}\n" +
                $"• Output folder: {outDir}",
                "VaultPDF — Forensic Redaction Complete", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // This outer catch covers errors outside the per-file handler, such as the log or
            // certificate export; finally still clears the busy state.
            MessageBox.Show("Redaction failed: " + ex.Message, "VaultPDF", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Ignored until _isUiInitialized is set. Otherwise it refreshes both the range preview text
    /// and the stamp overlay.
    /// </summary>
    private void BatesInput_Changed(object sender, RoutedEventArgs e)
    {
        if (!_isUiInitialized) return;
        UpdateBatesPreviewText();
        RedrawOverlays();
    }

    /// <summary>
    /// A position change only moves the overlay; the preview text does not depend on position.
    /// </summary>
    private void BatesPosition_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_isUiInitialized) return;
        RedrawOverlays();
    }

    // Shows the Bates range for the WHOLE batch ("AT-00001  →  AT-00027"),
    // so paralegals can see the real count before running — not just the first number.
    private void UpdateBatesPreviewText()
    {
        // Returns early while any of the three controls is still null.
        if (BatesPreviewText == null || BatesPositionCombo == null || ConfLabelBox == null) return;

        var settings = ReadBatesSettings();
        // The range assumes one number per page across all documents, whatever
        // ContinuousAcrossBatch says: documents of 10 and 17 pages starting at 1 give
        // FormatNumber(1) to FormatNumber(27). Max(1, …) keeps an empty batch or zero page counts
        // from putting the last number below the first.
        int totalPages = Math.Max(1, _documents.Sum(d => d.PageCount));

        string firstStamp = settings.FormatNumber(settings.StartNumber);
        string lastStamp  = settings.FormatNumber(settings.StartNumber + totalPages - 1);
        BatesPreviewText.Text = $"{firstStamp}  →  {lastStamp}";
    }

    /// <summary>
    /// Stamps each document's ToolInputPath into _outputFolder/Bates_Stamped on a worker thread.
    /// One counter is carried through the batch and persisted after every file.
    /// </summary>
    private async void RunBatesBatch_Click(object? sender, RoutedEventArgs e)
    {
        // Like OCR, split/merge and sanitize, this returns without doing anything when
        // BlockIfRedactionOutOfDate reports true. RedactedCopyNote adds a suffix to the busy text.
        if (_isBusy || _documents.Count == 0) return;
        if (BlockIfRedactionOutOfDate()) return;
        SetBusy(true, "Applying Bates stamps offline..." + RedactedCopyNote());

        var settings = ReadBatesSettings();
        string outDir = Path.Combine(_outputFolder, "Bates_Stamped");
        Directory.CreateDirectory(outDir);

        // counter holds the next number to assign and is advanced only from a successful stamp
        // result.
        int counter = settings.StartNumber;
        var auditEntries = new List<AuditLogEntry>();

        string? stoppedAtFile = null;
        string? stoppedReason = null;
        int stampedFiles = 0;

        try
        {
            // The loop runs inside Task.Run, so each change to a document or to progress goes
            // through Dispatcher.Invoke. Invoke waits for the UI thread, so the captured i is
            // still the current index when it runs.
            await Task.Run(() =>
            {
                for (int i = 0; i < _documents.Count; i++)
                {
                    var doc = _documents[i];

                    // Update the UI to show each file is processing.
                    Dispatcher.Invoke(() =>
                    {
                        doc.Status = DocumentStatus.Processing;
                        doc.StatusMessage = "Stamping Bates numbers...";
                        UpdateProgress(((double)i / _documents.Count) * 100.0);
                    });

                    // With ContinuousAcrossBatch, each file starts where the previous one ended.
                    // Otherwise every file starts at StartNumber, but counter still advances to
                    // the last file's NextCounterNumber, and that value is what gets persisted.
                    int docStartNumber = settings.ContinuousAcrossBatch ? counter : settings.StartNumber;
                    string outputPath = Path.Combine(outDir, Path.GetFileNameWithoutExtension(doc.FileName) + "_BATES.pdf");

                    BatesStampResult res;
                    try
                    {
                        res = _batesService.StampDocument(doc.ToolInputPath, outputPath, settings, docStartNumber);
                    }
                    catch (Exception docEx)
                    {
                        // This file couldn't be stamped (locked, renamed with odd characters,
                        // permissions, etc). We stop HERE and report it, so nothing gets
                        // numbered twice and the sequence stays gap-free for discovery.
                        stoppedAtFile = doc.FileName;
                        stoppedReason = docEx.Message;

                        Dispatcher.Invoke(() =>
                        {
                            doc.Status = DocumentStatus.Error;
                            doc.StatusMessage = "Bates failed: " + docEx.Message;
                        });

                        break; // Stop the whole batch cleanly — do NOT keep going and do NOT restart.
                    }

                    // counter moves only after a successful stamp. After a break it still holds
                    // the value reached by the last stamped file, which the stop message reports
                    // as the next number.
                    counter = res.NextCounterNumber;
                    stampedFiles++;

                    // A result with no FirstStamp shows "—" as its range, both on the document and
                    // in the log row.
                    string rangeStr = string.IsNullOrEmpty(res.FirstStamp)
                        ? "—"
                        : res.FirstStamp + " – " + res.LastStamp;

                    Dispatcher.Invoke(() =>
                    {
                        doc.BatesRange = rangeStr;
                        doc.LastOutputPath = res.OutputPath;
                        doc.Status = DocumentStatus.Completed;
                        doc.StatusMessage = $"Bates stamped ({res.PagesStamped} pg)";
                        PersistNextBatesNumber(counter); // saved after EVERY file, so nothing is lost
                    });

                    // Here PageNumber holds the count of stamped pages, not a page index.
                    auditEntries.Add(new AuditLogEntry
                    {
                        FileName = doc.FileName,
                        Action = "BatesStamp",
                        PageNumber = res.PagesStamped,
                        Category = "Bates",
                        BatesRange = rangeStr,
                        OutputPath = res.OutputPath
                    });
                }
            });

            // The CSV covers only files stamped before any stop, because the loop breaks before
            // adding a row for the failed file.
            _auditService.ExportCsv(auditEntries, outDir);
            UpdateProgress(100.0);

            if (stoppedAtFile != null)
            {
                SetStatus($"Bates stopped at '{stoppedAtFile}'. Next Bates number saved: {settings.FormatNumber(counter)}");
                MessageBox.Show(
                    $"Bates stamping stopped at '{stoppedAtFile}':\n{stoppedReason}\n\n" +
                    $"• Files stamped before it: {stampedFiles}\n" +
                    $"• Next Bates number saved: {settings.FormatNumber(counter)}\n\n" +
                    "Fix or remove that file, take the finished files out of the list, then run Bates again. " +
                    "Numbering will continue where it stopped.",
                    "VaultPDF — Bates Stamping Stopped", MessageBoxButton.OK, MessageBoxImage.Warning);
                // Returning here skips the completion message; the finally block still clears the
                // busy state.
                return;
            }

            SetStatus($"Bates stamping complete. Saved next Bates number: {settings.FormatNumber(counter)}");
            MessageBox.Show(
                $"Bates stamping complete!\n\nOutput folder: {outDir}\nNext Bates number auto-saved to preset: {settings.FormatNumber(counter)}",
                "VaultPDF — Bates Stamping Complete", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Bates stamping failed: " + ex.Message, "VaultPDF", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Runs OCR on each document's ToolInputPath into OCR_Searchable, awaiting one file at a time
    /// on the UI thread.
    /// </summary>
    private async void RunOcrBatch_Click(object? sender, RoutedEventArgs e)
    {
        if (_isBusy || _documents.Count == 0) return;
        if (BlockIfRedactionOutOfDate()) return;
        SetBusy(true, "Running Windows Offline OCR..." + RedactedCopyNote());

        var settings = ReadOcrSettings();
        string outDir = Path.Combine(_outputFolder, "OCR_Searchable");
        Directory.CreateDirectory(outDir);

        int totalWords = 0;
        // Only the last document's extracted preview survives the loop, and that is what the
        // preview box shows.
        string lastPreview = string.Empty;

        try
        {
            for (int i = 0; i < _documents.Count; i++)
            {
                var doc = _documents[i];
                doc.Status = DocumentStatus.Processing;
                doc.StatusMessage = "Running Offline OCR...";
                UpdateProgress(((double)i / _documents.Count) * 100.0);

                // There is no per-file catch here. An exception ends the batch and goes to the
                // outer handler, so the remaining files are not processed.
                var result = await _ocrExportService.RunOcrAsync(doc.ToolInputPath, outDir, settings);

                totalWords += result.TotalWordsRecognized;
                lastPreview = result.ExtractedTextPreview;
                // The searchable PDF path is recorded when present; when it is null, the text file
                // path is recorded instead.
                doc.LastOutputPath = result.SearchablePdfPath ?? result.TextFilePath;

                doc.Status = DocumentStatus.Completed;
                doc.StatusMessage = $"OCR complete ({result.TotalWordsRecognized} words)";
            }

            OcrPreviewTextBox.Text = lastPreview;
            UpdateProgress(100.0);
            SetStatus($"Offline OCR complete: {totalWords} words recognized across {_documents.Count} document(s).");
            MessageBox.Show(
                $"Offline OCR complete!\n\n• Total words recognized: {totalWords}\n• Output folder: {outDir}",
                "VaultPDF — Offline OCR Complete", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("OCR failed: " + ex.Message, "VaultPDF", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Shows only the panel matching the selected item's Tag. A missing item or Tag falls back to
    /// EveryNPages, and a tag matching none of the five hides every panel.
    /// </summary>
    private void SplitModeCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // The null check on SplitEveryNPanel stops the handler while the panels have not been
        // assigned yet.
        if (SplitEveryNPanel == null) return;
        string modeTag = (SplitModeCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "EveryNPages";
        SplitEveryNPanel.Visibility = modeTag == "EveryNPages" ? Visibility.Visible : Visibility.Collapsed;
        SplitSeparatorPanel.Visibility = modeTag == "BlankPageOrSeparator" ? Visibility.Visible : Visibility.Collapsed;
        SplitRangesPanel.Visibility = modeTag == "CustomRanges" ? Visibility.Visible : Visibility.Collapsed;
        SplitExtractPanel.Visibility = modeTag == "ExtractPages" ? Visibility.Visible : Visibility.Collapsed;
        SplitMergePanel.Visibility = modeTag == "MergeAll" ? Visibility.Visible : Visibility.Collapsed;
    }

    private void GenerateSeparatorSheet_Click(object? sender, RoutedEventArgs e)
    {
        // The sheet always targets the same fixed file name at the top level of _outputFolder.
        string outPath = Path.Combine(_outputFolder, "VaultPDF_Printable_Separator_Sheet.pdf");
        _splitMergeService.GeneratePrintableSeparatorSheetPdf(outPath);
        SetStatus("Generated printable separator sheet: " + outPath);
        MessageBox.Show(
            $"Printable Batch Separator Sheet created:\n{outPath}\n\nPrint copies and place them between client files in your scanner — VaultPDF will automatically split and discard them.",
            "VaultPDF — Separator Sheet Created", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Splits or merges all documents depending on the chosen mode. Merge and the other split modes
    /// run inside Task.Run, while separator detection is awaited on the UI thread.
    /// </summary>
    private async void RunSplitMerge_Click(object? sender, RoutedEventArgs e)
    {
        if (_isBusy || _documents.Count == 0) return;

        var settings = ReadSplitSettings();
        // Merge output goes to a Merged folder; every split mode writes to Split.
        string subDir = settings.Mode == SplitMode.MergeAll ? "Merged" : "Split";
        string outDir = Path.Combine(_outputFolder, subDir);
        Directory.CreateDirectory(outDir);

        // This check runs after the folder is created but before SetBusy, so a blocked run returns
        // without touching the busy state.
        if (BlockIfRedactionOutOfDate()) return;

        SetBusy(true, (settings.Mode == SplitMode.MergeAll ? "Merging PDFs..." : "Splitting PDFs...") + RedactedCopyNote());

        try
        {
            int filesCreated = 0;
            int pagesWritten = 0;
            int separatorsDetected = 0;

            // Separator mode awaits the service directly and passes it the render and OCR
            // services. Document updates therefore happen on the UI thread without
            // Dispatcher.Invoke.
            if (settings.Mode == SplitMode.BlankPageOrSeparator)
            {
                for (int i = 0; i < _documents.Count; i++)
                {
                    var doc = _documents[i];
                    doc.Status = DocumentStatus.Processing;
                    doc.StatusMessage = "Detecting blank/separator sheets...";
                    UpdateProgress(((double)i / _documents.Count) * 100.0);

                    var result = await _splitMergeService.SplitByBlankOrSeparatorAsync(doc.ToolInputPath, outDir, settings, _renderService, _ocrService);
                    filesCreated += result.OutputPaths.Count;
                    pagesWritten += result.TotalPagesWritten;
                    separatorsDetected += result.SeparatorPagesDetected;

                    doc.Status = DocumentStatus.Completed;
                    doc.StatusMessage = $"Auto-split into {result.OutputPaths.Count} doc(s) ({result.SeparatorPagesDetected} sep)";
                }
            }
            else
            {
                await Task.Run(() =>
                {
                    // Merge passes every ToolInputPath, in list order, to a single call.
                    // Per-document status and progress are not updated in this branch, and the
                    // totals are assigned rather than summed.
                    if (settings.Mode == SplitMode.MergeAll)
                    {
                        var result = _splitMergeService.MergeDocuments(_documents.Select(d => d.ToolInputPath).ToList(), outDir, settings.MergedOutputFileName);
                        filesCreated = result.OutputPaths.Count;
                        pagesWritten = result.TotalPagesWritten;
                    }
                    else
                    {
                        for (int i = 0; i < _documents.Count; i++)
                        {
                            var doc = _documents[i];
                            // Invoke runs synchronously on the UI thread, so the status and
                            // progress shown match the file about to be split.
                            Dispatcher.Invoke(() =>
                            {
                                doc.Status = DocumentStatus.Processing;
                                doc.StatusMessage = "Splitting...";
                                UpdateProgress(((double)i / _documents.Count) * 100.0);
                            });

                            // Each file is split on its own, and its output count and pages are
                            // added to the running totals.
                            var result = _splitMergeService.SplitDocument(doc.ToolInputPath, outDir, settings);
                            filesCreated += result.OutputPaths.Count;
                            pagesWritten += result.TotalPagesWritten;

                            Dispatcher.Invoke(() =>
                            {
                                doc.Status = DocumentStatus.Completed;
                                doc.StatusMessage = $"Split into {result.OutputPaths.Count} file(s)";
                            });
                        }
                    }
                });
            }

            UpdateProgress(100.0);
            SetStatus($"Split/Merge complete: created {filesCreated} PDF(s) ({pagesWritten} pages).");
            MessageBox.Show(
                $"Operation complete!\n\n• Output PDFs created: {filesCreated}\n• Total pages written: {pagesWritten}" +
                (settings.Mode == SplitMode.BlankPageOrSeparator ? $"\n• Blank/Separator pages detected: {separatorsDetected}" : "") +
                $"\n• Output folder: {outDir}",
                "VaultPDF — Split & Merge Complete", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Split/Merge failed: " + ex.Message, "VaultPDF", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Sanitizes and compresses each document's ToolInputPath into Sanitized_Compressed as
    /// *_SANITIZED.pdf, summing byte sizes for the summary.
    /// </summary>
    private async void RunSanitizeCompress_Click(object? sender, RoutedEventArgs e)
    {
        if (_isBusy || _documents.Count == 0) return;

        var settings = ReadSanitizeCompressSettings();
        string outDir = Path.Combine(_outputFolder, "Sanitized_Compressed");
        Directory.CreateDirectory(outDir);

        if (BlockIfRedactionOutOfDate()) return;

        SetBusy(true, "Sanitizing & compressing PDFs for Email / Court e-Filing..." + RedactedCopyNote());

        // The byte totals are long, so summing many large files does not overflow an int.
        long totalOrig = 0;
        long totalFinal = 0;

        try
        {
            for (int i = 0; i < _documents.Count; i++)
            {
                var doc = _documents[i];
                doc.Status = DocumentStatus.Processing;
                doc.StatusMessage = "Sanitizing & compressing...";
                UpdateProgress(((double)i / _documents.Count) * 100.0);

                string outputPath = Path.Combine(outDir, Path.GetFileNameWithoutExtension(doc.FileName) + "_SANITIZED.pdf");
                var result = await _sanitizeService.SanitizeAndCompressAsync(doc.ToolInputPath, outputPath, settings);

                totalOrig += result.OriginalBytes;
                totalFinal += result.FinalBytes;

                doc.LastOutputPath = result.OutputPath;
                doc.Status = DocumentStatus.Completed;
                // FinalBytes is shown in kilobytes with no decimals; for example, 153600 bytes
                // reads "150 KB".
                doc.StatusMessage = $"Sanitized ({result.FinalBytes / 1024.0:F0} KB, {result.DpiUsed} DPI)";
            }

            // Percent reduction is rounded to one decimal: 2,000,000 bytes shrunk to 500,000 gives
            // (1 − 0.25) × 100 = 75.0. Output larger than input gives a negative value, and a zero
            // original total gives 0 instead of dividing by zero.
            double reductionPercent = totalOrig > 0 ? Math.Round((1.0 - ((double)totalFinal / totalOrig)) * 100.0, 1) : 0;

            UpdateProgress(100.0);
            SetStatus($"Sanitize & Compress complete: {totalOrig / 1024.0:F0} KB → {totalFinal / 1024.0:F0} KB ({reductionPercent}% change).");
            MessageBox.Show(
                $"Sanitize & Compress complete for {_documents.Count} PDF(s)!\n\n" +
                $"• Stripped all annotations, comments, AcroForms, attachments & metadata\n" +
                $"• Total size: {totalOrig / 1024.0:F1} KB → {totalFinal / 1024.0:F1} KB\n" +
                $"• Output folder: {outDir}",
                "VaultPDF — Sanitize & Compress Complete", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Sanitize/Compress failed: " + ex.Message, "VaultPDF", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            SetBusy(false);
        }
    }
}
