/*
 * Builds a set of PDF services around one shared render service and one shared OCR service, then
 * fills the window's lists and combo boxes. It also handles page navigation, redaction edits with
 * per-document undo and redo, an after-redaction verification preview, and page rotation and
 * deskewing. Undo and redo stacks are keyed by each document's file path, and each stack entry is
 * a full copy of that document's redaction list. Page changes set _currentPage first and then call
 * RenderCurrentPageAsync. Operations that change page structure run under SetBusy, call
 * EnsureWorkingCopy before touching the file, and then re-render the page and refresh the
 * thumbnails.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.TextFormatting;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using VaultPDF.Models;
using VaultPDF.Services;

namespace VaultPDF
{
    public partial class MainWindow : Window
    {
        private VisualDiffResult _lastDiffResult;
        private readonly PiiDetectionService _piiService;
        private readonly PdfRedactionService _redactionService;
        private readonly PdfOcrExportService _ocrExportService;
        private readonly PdfSanitizeCompressService _sanitizeService;
        private readonly HotFolderWatcherService _hotFolderService;
        private readonly PdfVisualDiffService _visualDiffService;
        private readonly SampleDocumentGenerator _sampleGenerator;
        private FirmPreset _activePreset;
        /// <summary>
        /// Held true only while the constructor assigns the loaded presets to
        /// PresetCombo.ItemsSource, so selection changes raised by that assignment can be told
        /// apart from user choices.
        /// </summary>
        private bool _suppressPresetEvents;
        /// <summary>
        /// Stays false until the last line of the constructor. The two toggle handlers return early
        /// while it is false, because XAML can raise their events during InitializeComponent,
        /// before the services and lists are ready.
        /// </summary>
        private bool _isUiInitialized;
        private BatchDocument _selectedDocument;
        /// <summary>
        /// The rotate, deskew and page-move handlers check this flag and return without acting
        /// while another operation holds it.
        /// </summary>
        private bool _isBusy;
        private bool _isDrawingManual;
        private Point _drawStartPoint;
        private Rectangle _activeDrawRect;
        private string _outputFolder;

        private readonly System.Collections.ObjectModel.ObservableCollection<BatchDocument> _documents = new();
        /// <summary>
        /// One-based page index into _selectedDocument. Keyboard navigation keeps it between 1 and
        /// PageCount.
        /// </summary>
        private int _currentPage = 1;
        /// <summary>
        /// Keyed by BatchDocument.FilePath, so each loaded document keeps its own history. Stacks
        /// are created on first use, and entries are whole-list copies rather than diffs.
        /// </summary>
        private readonly Dictionary<string, Stack<List<RedactionSnapshot>>> _undoStacks = new();
        private readonly Dictionary<string, Stack<List<RedactionSnapshot>>> _redoStacks = new();
        private double _zoomScale = 1.0;
        /// <summary>
        /// Auto-deskew passes these values, raised to at least 1, as the page width and height when
        /// it rotates redaction bounds about the page centre.
        /// </summary>
        private double _renderedBaseWidth;
        private double _renderedBaseHeight;
        private readonly PdfRenderService _renderService = new();
        private readonly OfflineOcrService _ocrService = new();
        private readonly PageOrganizerService _organizerService = new();
        private readonly BatesStampService _batesService = new();
        private readonly PdfSplitMergeService _splitMergeService = new();
        private readonly PdfSecurityService _securityService = new();
        private readonly AuditReportService _auditService = new();
        private readonly ForensicCertificateService _certificateService = new();
        private readonly Services.ContextMenuService _contextMenuService = new();
        private readonly OfflineLicenseService _licenseService = new();
        private readonly PresetStoreService _presetStore = new();
        private readonly WatermarkStampService _watermarkService = new();
        private readonly ExhibitIndexService _exhibitService = new();
        private List<FirmPreset> _presets;

        /// <summary>
        /// Native DWM call that takes the window handle, an attribute id, a reference to the value
        /// and the value's size in bytes.
        /// </summary>
        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int attrValue, int attrSize);

        public MainWindow()
        {
            InitializeComponent();

            // One render and one OCR service are shared by every service that rasterizes pages.
            _piiService = new PiiDetectionService(_renderService, _ocrService);
            _redactionService = new PdfRedactionService(_renderService, _ocrService);
            _ocrExportService = new PdfOcrExportService(_renderService, _ocrService);
            _sanitizeService = new PdfSanitizeCompressService(_renderService, _ocrService);
            // The hot-folder watcher reuses the same detection, redaction and Bates instances as
            // the interactive UI, so unattended runs go through the same pipeline.
            _hotFolderService = new HotFolderWatcherService(_piiService, _redactionService, _batesService);
            _visualDiffService = new PdfVisualDiffService(_renderService);
            _sampleGenerator = new SampleDocumentGenerator(_renderService);

            // The default output location is a folder under the user's Documents directory.
            // CaptureUiSnapshotAsync writes its sample input under this path.
            _outputFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "VaultPDF Output");
            OutputFolderBox.Text = _outputFolder;
            DocumentListBox.ItemsSource = _documents;

            DefaultReasonCodeCombo.ItemsSource = StandardReasonCodes.All;
            DefaultReasonCodeCombo.SelectedIndex = 0;
            SelectedItemReasonCombo.ItemsSource = StandardReasonCodes.All;
            SelectedItemReasonCombo.SelectedIndex = 0;

            // Adds one ComboBoxItem per OCR language, keeping the language tag in Tag and
            // preselecting en-US when it is offered.
            foreach (var (tag, display) in _ocrService.GetAvailableLanguages())
            {
                OcrLanguageCombo.Items.Add(new ComboBoxItem { Content = display, Tag = tag, IsSelected = tag == "en-US" });
            }
            // Falls back to the first language when en-US was not among those returned.
            if (OcrLanguageCombo.SelectedIndex < 0) OcrLanguageCombo.SelectedIndex = 0;

            _presets = _presetStore.LoadPresets();
            _suppressPresetEvents = true;
            PresetCombo.ItemsSource = _presets;
            _suppressPresetEvents = false;

            InitializeProFeatures();
            UpdateQueueSummary();
            UpdateBatesPreviewText();
            // Set last, so the toggle handlers stay inert until every control and service above is
            // in place.
            _isUiInitialized = true;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // Attribute 20 is the immersive dark mode flag, so the title bar matches the dark UI.
            int darkMode = 1;
            // The base call has already created the window source, so WindowInteropHelper returns
            // a live HWND here.
            DwmSetWindowAttribute(new System.Windows.Interop.WindowInteropHelper(this).Handle, 20, ref darkMode, sizeof(int));
        }

        /// <summary>
        /// Refreshes the license, context-menu and undo/redo state, then routes hot-folder log
        /// messages into the log box and status bar.
        /// </summary>
        private void InitializeProFeatures()
        {
            RefreshLicenseUi();
            RefreshContextMenuStatus();
            UpdateUndoRedoButtons();

            _hotFolderService.OnLog += (msg) =>
            {
                // The log event may be raised off the UI thread, and the text box can only be
                // touched on its own thread. Invoke marshals the append there and blocks the
                // caller until it is done.
                Dispatcher.Invoke(() =>
                {
                    HotFolderLogBox.AppendText(msg + Environment.NewLine);
                    HotFolderLogBox.ScrollToEnd();
                    SetStatus(msg);
                });
            };
        }

        /// <summary>
        /// Generates a sample packet under the output folder, loads and scans every document, lets
        /// the UI settle, then renders the whole window at 96 DPI into a PNG at outputPngPath.
        /// </summary>
        public async Task CaptureUiSnapshotAsync(string outputPngPath)
        {
            string sampleDir = System.IO.Path.Combine(_outputFolder, "Sample_Input_Docs");
            List<string> paths = await _sampleGenerator.GenerateSamplePacketAsync(sampleDir);
            await AddPdfFilesAsync(paths);
            // ToList copies the queue, so the scan works on a fixed set even if _documents changes
            // meanwhile.
            await ScanDocumentsInternalAsync(_documents.ToList());
            // A fixed pause gives queued dispatcher work time to run before the layout pass and
            // capture.
            await Task.Delay(400);

            UpdateLayout();

            // Sizes are clamped to at least 1 pixel, because RenderTargetBitmap rejects zero
            // dimensions, for example on a window that has not been laid out yet.
            var target = new RenderTargetBitmap(
                (int)Math.Max(1, ActualWidth),
                (int)Math.Max(1, ActualHeight),
                96,
                96,
                PixelFormats.Pbgra32);
            target.Render(this);

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(target));
            using (var fs = File.Create(outputPngPath))
            {
                encoder.Save(fs);
            }
        }

        public async Task LoadStartupFilesAsync(IEnumerable<string> paths)
        {
            // Keeps only non-blank paths to existing files with a .pdf extension in any case. For
            // example, "C.PDF" is kept, while "notes.txt" and a deleted file are dropped.
            var pdfs = paths.Where(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p) && p.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)).ToList();
            // With no usable PDFs nothing is loaded and the status bar is left unchanged.
            if (pdfs.Count > 0)
            {
                await AddPdfFilesAsync(pdfs);
                SetStatus($"Loaded {pdfs.Count} PDF(s) from Windows File Explorer.");
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // The hot-folder service is disposed before the base close, so the watcher stops along
            // with the window.
            _hotFolderService.Dispose();
            base.OnClosed(e);
        }

        /// <summary>
        /// Copies each RedactionItem field into a RedactionSnapshot, producing a list that later
        /// edits to the live items do not change.
        /// </summary>
        private static List<RedactionSnapshot> CaptureSnapshot(BatchDocument doc)
        {
            return doc.Redactions.Select(r => new RedactionSnapshot(
                r.Id,
                r.PageNumber,
                r.Category,
                r.Source,
                r.Bounds,
                r.MatchedText,
                r.MaskedPreview,
                r.ReasonCode,
                r.IsEnabled,
                r.LabelOverride)).ToList();
        }

        /// <summary>
        /// Replaces the document's whole redaction list with fresh RedactionItem objects built from
        /// the snapshot. It then updates counts, the header, the overlays and, in After mode, the
        /// verification preview.
        /// </summary>
        private void RestoreSnapshot(BatchDocument doc, List<RedactionSnapshot> snap)
        {
            doc.Redactions.Clear();
            foreach (var s in snap)
            {
                doc.Redactions.Add(new RedactionItem
                {
                    Id = s.Id,
                    PageNumber = s.PageNumber,
                    Category = s.Category,
                    Source = s.Source,
                    Bounds = s.Bounds,
                    MatchedText = s.MatchedText,
                    MaskedPreview = s.MaskedPreview,
                    ReasonCode = s.ReasonCode,
                    IsEnabled = s.IsEnabled,
                    LabelOverride = s.LabelOverride
                });
            }
            doc.NotifyRedactionCountsChanged();
            DetectionsHeaderText.Text = $"DETECTED ITEMS ({doc.Redactions.Count})";
            RedrawOverlays();
            if (BeforeAfterToggle.IsChecked == true)
            {
                // Fire-and-forget call. The preview method catches its own errors and reports them
                // in the status bar.
                _ = RefreshAfterVerificationPreviewAsync();
            }
        }

        /// <summary>
        /// Must be called before an edit, so the stored snapshot is the state the edit replaces.
        /// </summary>
        private void PushUndoSnapshot(BatchDocument doc)
        {
            if (!_undoStacks.TryGetValue(doc.FilePath, out var stack))
            {
                stack = new Stack<List<RedactionSnapshot>>();
                _undoStacks[doc.FilePath] = stack;
            }

            stack.Push(CaptureSnapshot(doc));
            if (_redoStacks.TryGetValue(doc.FilePath, out var redo))
            {
                // A new edit starts a new branch of history, so redo entries from the old branch
                // are discarded.
                redo.Clear();
            }

            UpdateUndoRedoButtons();
        }

        private void Undo_Click(object sender, RoutedEventArgs e)
        {
            PerformUndo();
        }

        private void Redo_Click(object sender, RoutedEventArgs e)
        {
            PerformRedo();
        }

        /// <summary>
        /// Moves back one step for the selected document. With no selection or an empty undo stack
        /// it does nothing.
        /// </summary>
        private void PerformUndo()
        {
            if (_selectedDocument == null)
            {
                return;
            }

            if (!_undoStacks.TryGetValue(_selectedDocument.FilePath, out var stack) || stack.Count == 0)
            {
                return;
            }

            if (!_redoStacks.TryGetValue(_selectedDocument.FilePath, out var redoStack))
            {
                redoStack = new Stack<List<RedactionSnapshot>>();
                _redoStacks[_selectedDocument.FilePath] = redoStack;
            }

            // The current state goes onto the redo stack before the undo entry is popped, so Redo
            // can return here. For example, after edits A to B to C the undo stack holds A and B,
            // and one undo restores B while redo holds C.
            redoStack.Push(CaptureSnapshot(_selectedDocument));
            var prev = stack.Pop();
            RestoreSnapshot(_selectedDocument, prev);
            UpdateUndoRedoButtons();
            SetStatus("Undid last redaction change.");
        }

        /// <summary>
        /// Mirror of PerformUndo: saves the current state onto the undo stack, then restores the
        /// newest redo entry.
        /// </summary>
        private void PerformRedo()
        {
            if (_selectedDocument == null)
            {
                return;
            }

            if (!_redoStacks.TryGetValue(_selectedDocument.FilePath, out var redoStack) || redoStack.Count == 0)
            {
                return;
            }

            if (!_undoStacks.TryGetValue(_selectedDocument.FilePath, out var undoStack))
            {
                undoStack = new Stack<List<RedactionSnapshot>>();
                _undoStacks[_selectedDocument.FilePath] = undoStack;
            }

            undoStack.Push(CaptureSnapshot(_selectedDocument));
            var next = redoStack.Pop();
            RestoreSnapshot(_selectedDocument, next);
            UpdateUndoRedoButtons();
            SetStatus("Redid redaction change.");
        }

        /// <summary>
        /// Enables each button only when the selected document has a matching stack with at least
        /// one entry. With no selection both are disabled.
        /// </summary>
        private void UpdateUndoRedoButtons()
        {
            if (UndoBtn == null || RedoBtn == null)
            {
                return;
            }

            if (_selectedDocument == null)
            {
                UndoBtn.IsEnabled = false;
                RedoBtn.IsEnabled = false;
                return;
            }

            UndoBtn.IsEnabled = _undoStacks.TryGetValue(_selectedDocument.FilePath, out var u) && u.Count > 0;
            RedoBtn.IsEnabled = _redoStacks.TryGetValue(_selectedDocument.FilePath, out var r) && r.Count > 0;
        }

        private async void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var focused = Keyboard.FocusedElement;
            // Shortcuts are ignored while a text box, password box or combo box has focus, so
            // typing N, P, B, Space or Delete there keeps its normal meaning.
            if (focused is TextBox || focused is PasswordBox || focused is ComboBox)
            {
                return;
            }

            bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);

            if (ctrl && e.Key == Key.Z)
            {
                PerformUndo();
                e.Handled = true;
            }
            else if (ctrl && e.Key == Key.Y)
            {
                PerformRedo();
                e.Handled = true;
            }
            else if (!ctrl && (e.Key == Key.N || e.Key == Key.Right))
            {
                // Advances only while below PageCount, but the key is marked handled even on the
                // last page.
                if (_selectedDocument != null && _currentPage < _selectedDocument.PageCount)
                {
                    _currentPage++;
                    await RenderCurrentPageAsync();
                }
                e.Handled = true;
            }
            else if (!ctrl && (e.Key == Key.P || e.Key == Key.Left))
            {
                // Goes back only while above page 1, and like N the key is marked handled at the
                // boundary.
                if (_selectedDocument != null && _currentPage > 1)
                {
                    _currentPage--;
                    await RenderCurrentPageAsync();
                }
                e.Handled = true;
            }
            else if (!ctrl && e.Key == Key.Space)
            {
                if (_selectedDocument != null)
                {
                    var sel = RedactionsListBox.SelectedItem as RedactionItem;
                    if (sel != null)
                    {
                        // The snapshot is taken before IsEnabled flips, so undo restores the
                        // previous flag.
                        PushUndoSnapshot(_selectedDocument);
                        sel.IsEnabled = !sel.IsEnabled;
                        _selectedDocument.NotifyRedactionCountsChanged();
                        RedrawOverlays();
                        if (BeforeAfterToggle.IsChecked == true)
                        {
                            _ = RefreshAfterVerificationPreviewAsync();
                        }
                        // Space is marked handled only when a redaction was selected. Otherwise it
                        // keeps its normal routing.
                        e.Handled = true;
                    }
                }
            }
            else if (!ctrl && (e.Key == Key.Delete))
            {
                if (_selectedDocument != null)
                {
                    var sel = RedactionsListBox.SelectedItem as RedactionItem;
                    if (sel != null)
                    {
                        // The snapshot is taken before removal, so undo brings the item back.
                        PushUndoSnapshot(_selectedDocument);
                        _selectedDocument.Redactions.Remove(sel);
                        _selectedDocument.NotifyRedactionCountsChanged();
                        DetectionsHeaderText.Text = $"DETECTED ITEMS ({_selectedDocument.Redactions.Count})";
                        RedrawOverlays();
                        if (BeforeAfterToggle.IsChecked == true)
                        {
                            _ = RefreshAfterVerificationPreviewAsync();
                        }
                        e.Handled = true;
                    }
                }
            }
            else if (!ctrl && e.Key == Key.B)
            {
                // Only the toggle state changes here. Panel visibility and the preview refresh are
                // left to the toggle's change handling.
                BeforeAfterToggle.IsChecked = !(BeforeAfterToggle.IsChecked == true);
                e.Handled = true;
            }
        }

        private async void BeforeAfterToggle_Changed(object sender, RoutedEventArgs e)
        {
            // Ignored until the constructor has finished.
            if (!_isUiInitialized) return;
            bool isAfterMode = BeforeAfterToggle.IsChecked == true;
            // BeforeLabel and AfterVerificationPanel appear only in After mode.
            BeforeLabel.Visibility = isAfterMode ? Visibility.Visible : Visibility.Collapsed;
            AfterVerificationPanel.Visibility = isAfterMode ? Visibility.Visible : Visibility.Collapsed;
            if (isAfterMode)
            {
                await RefreshAfterVerificationPreviewAsync();
            }
        }

        /// <summary>
        /// Burns the current page's enabled redactions into a throwaway PDF, renders that page, and
        /// shows it beside the original. It does nothing with no selection or outside After mode.
        /// </summary>
        private async Task RefreshAfterVerificationPreviewAsync()
        {
            if (_selectedDocument == null || BeforeAfterToggle.IsChecked != true) return;

            try
            {
                var settings = ReadRedactionSettings();
                // These overrides on the UI settings skip re-OCR and flatten pages at 144 DPI, so
                // the preview is quicker to build while still showing the pixel result of the
                // redactions.
                settings.ReOcrAfterRedaction = false;
                settings.FlattenAllPages = true;
                settings.FlattenDpi = 144;

                // A GUID in "N" format (32 hex digits, no hyphens) gives each preview its own temp
                // file, so overlapping refreshes do not write to the same path.
                string tmpPreviewPdf = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"vaultpdf_verify_{Guid.NewGuid():N}.pdf");
                try
                {
                    // Only enabled items on the page being viewed are applied. Disabled or
                    // off-page items are left out of the preview.
                    var pageRedactions = _selectedDocument.Redactions.Where(r => r.PageNumber == _currentPage && r.IsEnabled).ToList();
                    await _redactionService.ApplyRedactionsAsync(_selectedDocument.FilePath, tmpPreviewPdf, pageRedactions, settings);

                    var rendered = await _renderService.RenderPageAsync(tmpPreviewPdf, _currentPage, 144);
                    AfterPdfPageImage.Source = PdfRenderService.BytesToBitmapImage(rendered.PngBytes);
                    // Sizes the image to PageSurfaceGrid, so the after view covers the same area
                    // as the page it is compared with.
                    AfterPdfPageImage.Width = PageSurfaceGrid.Width;
                    AfterPdfPageImage.Height = PageSurfaceGrid.Height;
                }
                finally
                {
                    // Deletion failures are swallowed, so a temp file that cannot be removed does
                    // not hide the preview or its error.
                    try { if (File.Exists(tmpPreviewPdf)) File.Delete(tmpPreviewPdf); }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                SetStatus("Verification preview error: " + ex.Message);
            }
        }

        private async void OrganizerToggle_Changed(object sender, RoutedEventArgs e)
        {
            if (!_isUiInitialized) return;
            bool show = OrganizerToggle.IsChecked == true;
            PageOrganizerStrip.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (show)
            {
                await RefreshThumbnailsAsync();
            }
        }

        private async Task RefreshThumbnailsAsync()
        {
            // Skipped when no document is selected or it reports no pages.
            if (_selectedDocument == null || _selectedDocument.PageCount <= 0) return;
            try
            {
                var thumbs = await _organizerService.RenderThumbnailsAsync(_selectedDocument.FilePath, _renderService, 60);
                ThumbnailStripListBox.ItemsSource = thumbs;
            }
            catch (Exception ex)
            {
                SetStatus("Thumbnail error: " + ex.Message);
            }
        }

        private async void ThumbnailStrip_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Re-renders only when the chosen thumbnail differs from the current page, which
            // avoids a redundant render when the selection already matches.
            if (ThumbnailStripListBox.SelectedItem is PageThumbnailInfo pt && pt.PageNumber != _currentPage)
            {
                _currentPage = pt.PageNumber;
                await RenderCurrentPageAsync();
            }
        }

        /// <summary>
        /// Negative 90 for counterclockwise and 90 for clockwise; RotateCurrentPageAsync also takes
        /// 180.
        /// </summary>
        private async void RotateCCW_Click(object sender, RoutedEventArgs e) => await RotateCurrentPageAsync(-90);
        private async void RotateCW_Click(object sender, RoutedEventArgs e) => await RotateCurrentPageAsync(90);
        private async void Rotate180_Click(object sender, RoutedEventArgs e) => await RotateCurrentPageAsync(180);

        private async Task RotateCurrentPageAsync(int degrees)
        {
            // Rotates the page in the file, then rotates the normalized bounds of that page's
            // redactions by the same quarter turns so the boxes stay over the same content.
            if (_isBusy || _selectedDocument == null) return;
            SetBusy(true, $"Rotating page {_currentPage} by {degrees}°...");
            try
            {
                var doc = _selectedDocument;
                // Called before the page is modified in the file.
                EnsureWorkingCopy(doc);
                _organizerService.RotatePage(doc.FilePath, _currentPage, degrees);
                // The page number is captured in a local so the filter uses the page that was
                // actually rotated.
                int pageNum = _currentPage;
                foreach (var r in doc.Redactions.Where(r => r.PageNumber == pageNum))
                {
                    r.Bounds = PageOrganizerService.RotateNormalizedRectQuarterTurns(r.Bounds, degrees);
                }
                // Runs after both the file and the redaction bounds are updated, then the page and
                // thumbnails are re-rendered from the changed file.
                AfterPageStructureChanged(doc);
                await RenderCurrentPageAsync();
                await RefreshThumbnailsAsync();
                SetStatus($"Rotated page {_currentPage} by {degrees}°.");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Rotate failed: " + ex.Message, "VaultPDF", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SetBusy(false);
            }
        }

        private async void AutoDeskew_Click(object sender, RoutedEventArgs e)
        {
            // Measures the page's skew, straightens it in the file, and moves that page's
            // redactions to match.
            if (_isBusy || _selectedDocument == null) return;
            SetBusy(true, $"Estimating skew & straightening page {_currentPage}...");
            try
            {
                var doc = _selectedDocument;
                EnsureWorkingCopy(doc);
                // Page and rendered size are captured before the await, while they still describe
                // the page being deskewed.
                int page = _currentPage;
                double pageW = _renderedBaseWidth;
                double pageH = _renderedBaseHeight;
                double angle = await _organizerService.AutoDeskewPageAsync(doc.FilePath, page, _renderService);
                // Skew under 0.25 degrees counts as straight: redactions are not moved and the
                // structure-change step is skipped. For example, 0.1 reports "already straight",
                // while 1.27 moves the boxes and reports "+1.3°".
                if (Math.Abs(angle) >= 0.25)
                {
                    foreach (var r in doc.Redactions.Where(r => r.PageNumber == page))
                    {
                        // Bounds are turned by the opposite angle about the page centre, using the
                        // rendered pixel size for the geometry.
                        r.Bounds = PageOrganizerService.RotateNormalizedRectAboutCenter(r.Bounds, -angle, (int)Math.Max(1, pageW), (int)Math.Max(1, pageH));
                    }
                    AfterPageStructureChanged(doc);
                }
                await RenderCurrentPageAsync();
                await RefreshThumbnailsAsync();
                SetStatus(Math.Abs(angle) < 0.25
                    ? $"Page {_currentPage} is already straight (skew < 0.25°)."
                    : $"Auto-deskewed page {_currentPage} by {angle:+0.0;-0.0}°.");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Auto-deskew failed: " + ex.Message, "VaultPDF", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SetBusy(false);
            }
        }

        private async void MovePageLeft_Click(object sender, RoutedEventArgs e)
        {
            // Left is a no-op on page 1, so the target page is at least 1.
            if (_isBusy || _selectedDocument == null || _currentPage <= 1) return;
            await MoveCurrentPageAsync(_currentPage - 1);
        }

        private async void MovePageRight_Click(object sender, RoutedEventArgs e)
        {
            // Right is a no-op on the last page, so the target page never passes PageCount.
            if (_isBusy || _selectedDocument == null || _currentPage >= _selectedDocument.PageCount) return;
            await MoveCurrentPageAsync(_currentPage + 1);
        }
    }
}
