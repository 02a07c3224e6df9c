/*
 * Runs the offline PII scan over the selected document or over the whole queue and keeps the
 * redaction list in step with the result. Both entry points set the busy flag for the length of
 * the scan and clear it in finally, so a failed scan still frees the UI. Each scan replaces a
 * document's automatic detections while carrying over its manually drawn boxes. A failure is
 * stored on that document and the batch continues. The remaining handlers keep the detections list
 * and the preview in step: selecting an item jumps to its page, and changing an item's reason or
 * enabled state redraws the overlays.
 */
using System.Linq;
using System.Windows;
using System.Collections.Generic;
using System.Threading.Tasks;
using VaultPDF.Models;
using VaultPDF.Services;

namespace VaultPDF
{
    public partial class MainWindow
    {
        private async void ScanSelected_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy || _selectedDocument == null) return;
            SetBusy(true, "Scanning " + _selectedDocument.FileName + " for PII...");
            try
            {
                // The single document is wrapped in a list so that both entry points share one
                // code path.
                await ScanDocumentsInternalAsync(new List<BatchDocument> { _selectedDocument });
            }
            finally
            {
                SetBusy(false, null);
            }
        }

        private async void ScanAll_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy || _documents.Count == 0) return;
            SetBusy(true, "Scanning all queued PDFs for sensitive PII...");
            try
            {
                // ToList gives the loop its own list of the queued documents.
                await ScanDocumentsInternalAsync(_documents.ToList());
            }
            finally
            {
                SetBusy(false, null);
            }
        }

        private async Task ScanDocumentsInternalAsync(List<BatchDocument> targets)
        {
            // The settings are read once, so every document in the batch is scanned with the same
            // settings.
            var settings = ReadRedactionSettings();
            int totalFound = 0;

            for (int i = 0; i < targets.Count; i++)
            {
                var doc = targets[i];
                doc.Status = DocumentStatus.Scanning;
                doc.StatusMessage = "Scanning PII (offline)...";
                // Progress marks the midpoint of each document's share. For example, the second of
                // four documents (i = 1) shows 37.5%.
                UpdateProgress(((i + 0.5) / targets.Count) * 100.0);

                try
                {
                    var result = await _piiService.ScanDocumentAsync(doc.FilePath, settings);

                    // Only manual boxes survive the rescan. Enabled states and reason tags set on
                    // earlier automatic detections are replaced by the new result.
                    var manualDrawsOnly = doc.Redactions.Where(r => r.Source == DetectionSource.ManualDraw).ToList();
                    doc.Redactions.Clear();

                    // New detections are added first, followed by the carried-over manual boxes.
                    foreach (var det in result.Detections)
                    {
                        doc.Redactions.Add(det);
                    }
                    foreach (var manual in manualDrawsOnly)
                    {
                        doc.Redactions.Add(manual);
                    }

                    doc.IsScannedDocument = result.UsedOcrFallback;
                    // The page count from the scan replaces the one found when the file was added.
                    doc.PageCount = result.PageCount;
                    doc.Status = DocumentStatus.Ready;
                    doc.StatusMessage = result.UsedOcrFallback
                        ? $"Scanned via OCR · {doc.ActiveRedactionCount} PII found"
                        : $"Ready · {doc.ActiveRedactionCount} PII found";

                    doc.NotifyRedactionCountsChanged();
                    // The total counts every automatic detection, enabled or not, and leaves out
                    // manual boxes.
                    totalFound += result.Detections.Count;
                }
                catch (System.Exception ex)
                {
                    // The error is stored on the document and the loop moves on to the next one.
                    doc.Status = DocumentStatus.Error;
                    doc.StatusMessage = "Scan error: " + ex.Message;
                }
            }

            // Only the selected document is on screen, so only its header, scanned badge and
            // overlays are refreshed here.
            if (_selectedDocument != null)
            {
                DetectionsHeaderText.Text = $"DETECTED ITEMS ({_selectedDocument.Redactions.Count})";
                ScannedBadge.Visibility = _selectedDocument.IsScannedDocument ? Visibility.Visible : Visibility.Collapsed;
                RedrawOverlays();
            }

            SetStatus($"Offline PII scan complete: {totalFound} sensitive items detected across {targets.Count} document(s).");
        }

        private async void RedactionsListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (RedactionsListBox.SelectedItem is RedactionItem item)
            {
                // The reason picker is synced to the chosen item so its current reason can be
                // reviewed or changed.
                SelectedItemReasonCombo.SelectedItem = item.ReasonCode;
                // The preview jumps only when the item is on another page. The render then redraws
                // that page's overlays.
                if (item.PageNumber != _currentPage)
                {
                    _currentPage = item.PageNumber;
                    await RenderCurrentPageAsync();
                }
            }
        }

        private void ApplyReasonToSelected_Click(object sender, RoutedEventArgs e)
        {
            if (RedactionsListBox.SelectedItem is not RedactionItem item) return;
            // The reason falls back to the PII default when no reason is chosen in the picker.
            var reason = (SelectedItemReasonCombo.SelectedItem)?.ToString() ?? "PII / FRCP 5.2";
            item.ReasonCode = reason;
            // The overlays are redrawn so the reason in the tooltips and bar labels is current.
            RedrawOverlays();
            SetStatus($"Tagged {item.CategoryDisplay} on p.{item.PageNumber} as '{reason}'.");
        }

        private void RedactionItemToggle_Click(object sender, RoutedEventArgs e)
        {
            // After an item's toggle in the list, the document's counts and the preview overlays
            // are refreshed.
            _selectedDocument?.NotifyRedactionCountsChanged();
            RedrawOverlays();
        }
    }
}
