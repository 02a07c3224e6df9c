/*
 * Manages the batch queue side of the main window: choosing and opening the output folder, adding
 * PDFs to the queue and removing them, and reacting when a queued document is selected. Adding a
 * file resolves its full path, skips duplicates, counts its pages on a worker thread and queues it
 * even when it cannot be opened. Each change to the queue ends by refreshing the summary text and
 * the Bates preview. Selecting a document resets it to page 1, points the detections list at its
 * redactions and renders the preview, and loads thumbnails when the organizer view is on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using VaultPDF.Models;

namespace VaultPDF
{
    public partial class MainWindow
    {
        private void ChooseOutputFolder_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog();
            dialog.Title = "Choose Output Folder for Processed PDFs";
            // The dialog starts in the current output folder if that folder still exists on disk,
            // and otherwise in the user's Documents folder.
            dialog.InitialDirectory = Directory.Exists(_outputFolder) ? _outputFolder : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

            if (dialog.ShowDialog() == true)
            {
                // The choice is stored in the shared field that other handlers read. A cancelled
                // dialog leaves that field, the text box and the status unchanged.
                _outputFolder = dialog.FolderName;
                OutputFolderBox.Text = _outputFolder;
                SetStatus("Output folder set to " + _outputFolder);
            }
        }

        private void OpenOutputFolder_Click(object sender, RoutedEventArgs e)
        {
            // The folder is created first, which does nothing if it already exists, so Explorer is
            // given a path that exists.
            Directory.CreateDirectory(_outputFolder);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = _outputFolder,
                UseShellExecute = true
            });
        }

        private void UpdateQueueSummary()
        {
            var totalPages = _documents.Sum(d => d.PageCount);
            // Singular forms are used only for exactly 1. For example, PDFs of 3 and 5 pages give
            // "2 PDFs · 8 pages".
            QueueSummaryText.Text = $"{_documents.Count} PDF{(_documents.Count == 1 ? "" : "s")} · {totalPages} page{(totalPages == 1 ? "" : "s")}";
            EmptyQueueHint.Visibility = _documents.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private async void AddPdfs_Click(object sender, RoutedEventArgs e)
        {
            // The click is ignored while the busy flag is set, so the queue cannot change in the
            // middle of a running operation.
            if (_isBusy) return;
            var dialog = new OpenFileDialog { Title = "Add PDFs to the Batch Queue", Filter = "PDF Documents (*.pdf)|*.pdf", Multiselect = true };
            if (dialog.ShowDialog() == true)
            {
                await AddPdfFilesAsync(dialog.FileNames);
            }
        }

        /// <summary>Takes the selected file out of the queue; the file on disk stays.</summary>
        private void RemovePdf_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens when there is no selection or the selected item is not a
            // BatchDocument.
            if (_isBusy || DocumentListBox.SelectedItem is not BatchDocument doc) return;
            _documents.Remove(doc);
            // The summary and the continuous Bates offset both depend on which documents are
            // queued and in what order, so both are recomputed after the removal.
            UpdateQueueSummary();
            UpdateBatesPreviewText();
        }

        /// <summary>
        /// Queues each PDF not queued yet. A file that cannot be opened (a password-protected one,
        /// say) is still queued with 0 pages, so Unlock can take it.
        /// </summary>
        private async System.Threading.Tasks.Task AddPdfFilesAsync(IEnumerable<string> paths)
        {
            foreach (var path in paths)
            {
                // Normalizing to a full path lets the duplicate check below compare like with
                // like.
                var fullPath = Path.GetFullPath(path);
                // A path counts as already queued if it matches either FilePath or
                // OriginalFilePath, ignoring case. A document is therefore still recognized under
                // both of its paths after they differ.
                if (_documents.Any(d => string.Equals(d.FilePath, fullPath, StringComparison.OrdinalIgnoreCase)
                                     || string.Equals(d.OriginalFilePath, fullPath, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                var doc = new BatchDocument { FilePath = fullPath };
                try
                {
                    // Opening the file runs on a worker thread so that a large file does not
                    // freeze the UI. Only the page count is kept, and the reader is disposed
                    // straight away.
                    doc.PageCount = await System.Threading.Tasks.Task.Run(() =>
                    {
                        using var pdf = PdfSharp.Pdf.IO.PdfReader.Open(fullPath, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
                        return pdf.PageCount;
                    });
                }
                catch (Exception ex)
                {
                    // The failure is recorded on the item instead of being thrown, so one
                    // unreadable file does not stop the rest of the paths from being queued.
                    doc.Status = DocumentStatus.Error;
                    doc.StatusMessage = "Cannot open (password-protected?) — use Unlock: " + ex.Message;
                }
                _documents.Add(doc);
            }

            // The first item is selected only when nothing is selected yet. Setting the index
            // raises the selection handler, which renders the first preview.
            if (DocumentListBox.SelectedItem == null && _documents.Count > 0)
            {
                DocumentListBox.SelectedIndex = 0;
            }
            UpdateQueueSummary();
            UpdateBatesPreviewText();
        }

        private async void DocumentListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // A cleared selection, or an item that is not a BatchDocument, becomes null and is
            // handled just below.
            _selectedDocument = DocumentListBox.SelectedItem as BatchDocument;
            // Each new selection starts at page 1. RenderCurrentPageAsync clamps the page into
            // range anyway.
            _currentPage = 1;

            // With nothing selected, the detections list is emptied and the placeholder replaces
            // the page surface.
            if (_selectedDocument == null)
            {
                RedactionsListBox.ItemsSource = null;
                DetectionsHeaderText.Text = "DETECTED ITEMS (0)";
                PageContainerBorder.Visibility = Visibility.Collapsed;
                NoPreviewPlaceholder.Visibility = Visibility.Visible;
                return;
            }

            RedactionsListBox.ItemsSource = _selectedDocument.Redactions;
            DetectionsHeaderText.Text = $"DETECTED ITEMS ({_selectedDocument.Redactions.Count})";
            PreviewDocTitle.Text = _selectedDocument.FileName;
            ScannedBadge.Visibility = _selectedDocument.IsScannedDocument ? Visibility.Visible : Visibility.Collapsed;

            // Thumbnails from the previously selected document are cleared before the new
            // document's page renders.
            ThumbnailStripListBox.ItemsSource = null;
            // The undo and redo buttons are refreshed for the newly selected document.
            UpdateUndoRedoButtons();

            await RenderCurrentPageAsync();

            if (OrganizerToggle.IsChecked == true)
            {
                await RefreshThumbnailsAsync();
            }
        }
    }
}
