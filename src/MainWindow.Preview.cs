/*
 * Draws the page preview and everything layered over it: the rendered page image, one clickable
 * box for each redaction on the current page, and badges showing where a Bates number and a
 * confidentiality label would be stamped. The page size comes from the render service in points
 * and is scaled by 1.15 and the zoom factor. The grid, the image and the overlay canvas are all
 * kept at that same size, so redaction bounds stored as fractions of the page map straight onto
 * canvas pixels. Overlays are rebuilt from scratch after page changes, zoom changes, option
 * toggles and edits. Mouse handlers let the user drag out manual redaction boxes when drawing mode
 * is on or Shift is held, and click existing boxes to enable or disable them, taking an undo
 * snapshot first.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using VaultPDF.Models;
using VaultPDF.Services;

namespace VaultPDF
{
    public partial class MainWindow
    {
        private async System.Threading.Tasks.Task RenderCurrentPageAsync()
        {
            // There is nothing to render when no document is selected or when the document has no
            // pages, as with a file that failed to open.
            if (_selectedDocument == null || _selectedDocument.PageCount <= 0) return;

            // Keeps the page in range: page 7 of a 5-page document becomes 5, and page 0 becomes
            // 1.
            _currentPage = Math.Clamp(_currentPage, 1, _selectedDocument.PageCount);
            PageIndicatorText.Text = $"Page {_currentPage} / {_selectedDocument.PageCount}";

            try
            {
                // The render service returns the PNG bytes together with the page's width and
                // height in points.
                var rendered = await _renderService.RenderPageAsync(_selectedDocument.FilePath, _currentPage, 144);
                var bitmap = PdfRenderService.BytesToBitmapImage(rendered.PngBytes);

                // The display size at 100% zoom comes from the page's size in points, not from the
                // bitmap's pixel size. For example, a 612 × 792 pt page gives a base size of 703.8
                // × 910.8.
                _renderedBaseWidth = rendered.PageWidthPoints * 1.15;
                _renderedBaseHeight = rendered.PageHeightPoints * 1.15;
                
                PdfPageImage.Source = bitmap;
                // The surface is sized before RedrawOverlays runs, because that method reads the
                // canvas width and height to place the boxes.
                ApplyZoomToSurface();
                
                NoPreviewPlaceholder.Visibility = Visibility.Collapsed;
                PageContainerBorder.Visibility = Visibility.Visible;

                RedrawOverlays();
                if (BeforeAfterToggle.IsChecked == true)
                {
                    // When the before/after comparison is switched on, the after view is refreshed
                    // as well.
                    RefreshAfterVerificationPreviewAsync();
                }

                if (OrganizerToggle.IsChecked == true && ThumbnailStripListBox.Items.Count == 0)
                {
                    // Thumbnails are loaded only when the organizer is on and the strip is still
                    // empty. The task is discarded, so the render does not wait for it.
                    _ = RefreshThumbnailsAsync();
                }
            }
            catch (Exception ex)
            {
                // Render failures are reported in the status bar instead of escaping to the async
                // event handlers that call this method.
                SetStatus("Preview error: " + ex.Message);
            }
        }

        private void ApplyZoomToSurface()
        {
            // The surface never drops below 120 × 160, however small the base size or zoom is. For
            // example, a base width of 703.8 at zoom 0.4 gives 281.52.
            var displayWidth = Math.Max(120, _renderedBaseWidth * _zoomScale);
            var displayHeight = Math.Max(160, _renderedBaseHeight * _zoomScale);

            // The grid, the image and the canvas get identical sizes, which the normalized overlay
            // coordinates rely on.
            PageSurfaceGrid.Width = displayWidth;
            PageSurfaceGrid.Height = displayHeight;
            PdfPageImage.Width = displayWidth;
            PdfPageImage.Height = displayHeight;
            OverlayCanvas.Width = displayWidth;
            OverlayCanvas.Height = displayHeight;

            // For example, a zoom of 1.15 is shown as "115%".
            ZoomPercentText.Text = $"{Math.Round(_zoomScale * 100)}%";
        }

        private void RedrawOverlays()
        {
            // This guards against calls made before the canvas exists.
            if (OverlayCanvas == null) return;
            // Each call rebuilds every overlay from an empty canvas. The Bates badges are added
            // back at the end.
            OverlayCanvas.Children.Clear();

            if (_selectedDocument == null) return;

            var displayW = OverlayCanvas.Width;
            var displayH = OverlayCanvas.Height;

            // Width and Height are NaN until ApplyZoomToSurface sets them, so nothing is drawn
            // before a page has been sized.
            if (double.IsNaN(displayW) || displayW <= 0 || double.IsNaN(displayH) || displayH <= 0) return;

            var solidPreview = SolidPreviewToggle.IsChecked == true;
            var keepLast4 = ChkKeepLast4.IsChecked == true;
            var stampOnBar = ChkStampReasonOnBar.IsChecked == true;

            var redactionColorHex = GetSelectedRedactionColorHex();
            // In solid preview, enabled boxes are filled with the chosen redaction colour, which
            // is parsed here from hex into RGB.
            var (r, g, b) = PdfRedactionService.ParseHexRgb(redactionColorHex);
            var solidBrush = new SolidColorBrush(Color.FromRgb(r, g, b));

            // Only redactions on the page being shown are drawn. PageNumber is 1-based, like
            // _currentPage.
            var pageRedactions = _selectedDocument.Redactions.Where(red => red.PageNumber == _currentPage);

            foreach (var item in pageRedactions)
            {
                // The bounds take the keep-last-4 option into account. They are then scaled from
                // page fractions to canvas pixels, so an X of 0.25 on a 700-pixel-wide canvas
                // lands at 175.
                var displayBounds = item.GetEffectiveBounds(keepLast4);
                var x = displayBounds.X * displayW;
                var y = displayBounds.Y * displayH;
                // Each box is at least 6 pixels in both directions, so tiny detections stay
                // visible and can still be clicked.
                var w = Math.Max(6.0, displayBounds.Width * displayW);
                var h = Math.Max(6.0, displayBounds.Height * displayH);

                var catColor = (Color)ColorConverter.ConvertFromString(item.CategoryColorHex);

                var last4Note = (keepLast4 && item.SupportsKeepLast4) ? " · Last 4 Visible" : "";

                var box = new Border
                {
                    Width = w,
                    Height = h,
                    CornerRadius = new CornerRadius(2),
                    Cursor = Cursors.Hand,
                    Tag = item,
                    ToolTip = $"{item.CategoryDisplay} ({item.SourceBadge}{last4Note})\nBasis: {item.ReasonCode}\nPreview: {item.MaskedPreview}\nClick to {(item.IsEnabled ? "disable" : "enable")}"
                };

                // A box gets one of three looks: a solid bar in the redaction colour, a
                // translucent tint in its category colour, or a faint grey when the item is
                // disabled.
                if (item.IsEnabled)
                {
                    if (solidPreview)
                    {
                        box.Background = solidBrush;
                        box.BorderBrush = new SolidColorBrush(catColor);
                        box.BorderThickness = new Thickness(1.0);

                        // A label is drawn only when the box is wider than 24 and taller than 10
                        // pixels, since text would not fit in a smaller box.
                        if (w > 24 && h > 10)
                        {
                            // When reasons are stamped on the bar, the label is the reason code.
                            // Otherwise it is the redaction label text, with the category appended
                            // when that option is checked.
                            string boxLabel = stampOnBar ? item.ReasonCode : (ChkShowCategoryLabel.IsChecked == true ? RedactionLabelBox.Text + " (" + item.CategoryDisplay + ")" : RedactionLabelBox.Text);

                            // The font size is 55% of the box height, kept between 6 and 9.5. For
                            // example, a box 14 pixels high gets 7.7.
                            box.Child = new TextBlock
                            {
                                Text = boxLabel,
                                Foreground = Brushes.White,
                                FontSize = Math.Clamp(h * 0.55, 6.0, 9.5),
                                FontWeight = FontWeights.Bold,
                                HorizontalAlignment = HorizontalAlignment.Center,
                                VerticalAlignment = VerticalAlignment.Center,
                                TextTrimming = TextTrimming.CharacterEllipsis
                            };
                        }
                    }
                    else
                    {
                        // Alpha 92 out of 255 gives a see-through tint, so the text underneath can
                        // still be read while reviewing.
                        box.Background = new SolidColorBrush(Color.FromArgb(92, catColor.R, catColor.G, catColor.B));
                        box.BorderBrush = new SolidColorBrush(catColor);
                        box.BorderThickness = new Thickness(1.6);
                    }
                }
                else
                {
                    // Disabled items are drawn as a faint grey outline that can still be clicked
                    // to enable them again.
                    box.Background = new SolidColorBrush(Color.FromArgb(24, 148, 163, 184));
                    box.BorderBrush = new SolidColorBrush(Color.FromArgb(160, 148, 163, 184));
                    box.BorderThickness = new Thickness(1.0);
                }

                box.MouseLeftButtonDown += (s, args) =>
                {
                    // In drawing mode, or with Shift held, the click is left unhandled. It then
                    // reaches the canvas, so a new rectangle can be started on top of an existing
                    // box.
                    if (DrawManualToggle.IsChecked == true || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) return;
                    
                    // The snapshot is taken before the flip, so undo restores the previous enabled
                    // state.
                    PushUndoSnapshot(_selectedDocument);
                    item.IsEnabled = !item.IsEnabled;
                    _selectedDocument.NotifyRedactionCountsChanged();
                    RedrawOverlays();
                    if (BeforeAfterToggle.IsChecked == true)
                    {
                        RefreshAfterVerificationPreviewAsync();
                    }
                    // The event is marked handled so the canvas handler does not also receive this
                    // click.
                    args.Handled = true;
                };

                box.ContextMenu = BuildRedactionBoxContextMenu(item);

                Canvas.SetLeft(box, x);
                Canvas.SetTop(box, y);
                OverlayCanvas.Children.Add(box);
            }

            // Bates badges are added after every redaction box, so they sit on top of the boxes.
            int currentToolTab = ToolkitTabs.SelectedIndex;
            if (currentToolTab == 1 || currentToolTab == 5)
            {
                DrawBatesOverlayPreview(displayW, displayH);
            }
        }

        private void DrawBatesOverlayPreview(double canvasW, double canvasH)
        {
            var settings = ReadBatesSettings();
            var offset = CalculatePageOffsetForCurrentPreview();
            // The stamp is the start number plus the page offset. For example, start 1 on page 3
            // of a document numbered on its own is formatted from 3.
            var stampText = settings.FormatNumber(settings.StartNumber + offset);

            // The Bates number uses dark monospace text, and the confidentiality label below uses
            // red text in Arial.
            AddPreviewStampBadge(stampText, settings.Position, settings.MarginPoints, canvasW, canvasH, "#0F172A", true);

            // The label is drawn only when it is enabled and not blank, and it is trimmed before
            // drawing.
            if (settings.IncludeConfidentialityLabel && !string.IsNullOrWhiteSpace(settings.ConfidentialityLabel))
            {
                AddPreviewStampBadge(settings.ConfidentialityLabel.Trim(), settings.ConfidentialityPosition, settings.MarginPoints, canvasW, canvasH, "#B91C1C", false);
            }
        }

        private void AddPreviewStampBadge(string text, StampPosition pos, double marginPt, double canvasW, double canvasH, string fgHex, bool monospace)
        {
            var tb = new TextBlock
            {
                Text = text,
                FontFamily = new FontFamily(monospace ? "Consolas" : "Arial"),
                FontSize = Math.Clamp(11.0 * _zoomScale, 8.0, 18.0),
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(fgHex))
            };

            // The badge ignores hit testing, so clicks pass through it to the boxes and the canvas
            // underneath.
            var border = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(235, 255, 255, 255)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(180, 59, 130, 246)),
                BorderThickness = new Thickness(1.0),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(6, 2, 6, 2),
                Child = tb,
                IsHitTestVisible = false
            };

            // Measuring with unlimited space gives the badge's natural size, which the x and y
            // positions below need.
            border.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var width = border.DesiredSize.Width;
            var height = border.DesiredSize.Height;
            // The margin grows with zoom by a further factor of 1.1 and is kept between 8 and 80
            // pixels. For example, 36 pt at zoom 1.0 gives 39.6.
            var scaledMargin = Math.Clamp(marginPt * _zoomScale * 1.1, 8.0, 80.0);

            // Left positions sit at the margin, and centre positions split the spare width evenly.
            // Any other position goes against the right edge but never left of the margin. For
            // example, a 100-pixel badge on a 700-pixel canvas with a 39.6 margin gets x = 560.4.
            double x = pos switch
            {
                StampPosition.BottomLeft or StampPosition.TopLeft => scaledMargin,
                StampPosition.BottomCenter or StampPosition.TopCenter => (canvasW - width) / 2.0,
                _ => Math.Max(scaledMargin, canvasW - scaledMargin - width)
            };

            // Bottom positions are measured up from the bottom edge but never above the top
            // margin. All other positions sit at the top margin.
            double y = pos switch
            {
                StampPosition.BottomLeft or StampPosition.BottomCenter or StampPosition.BottomRight => Math.Max(scaledMargin, canvasH - scaledMargin - height),
                _ => scaledMargin
            };

            Canvas.SetLeft(border, x);
            Canvas.SetTop(border, y);
            OverlayCanvas.Children.Add(border);
        }

        /// <summary>
        /// Returns the number of pages that precede the current page in Bates numbering.
        /// </summary>
        private int CalculatePageOffsetForCurrentPreview()
        {
            if (_selectedDocument == null) return 0;
            if (ChkBatesContinuous.IsChecked != true)
            {
                // When numbering is not continuous, each document restarts, so page 3 gives an
                // offset of 2.
                return Math.Max(0, _currentPage - 1);
            }

            // Continuous numbering adds up the page counts of the queued documents ahead of the
            // selected one. For example, documents of 4 and 6 pages ahead, with the preview on
            // page 2, give 4 + 6 + 1 = 11. If the selected document is not found in the queue, the
            // loop ends with the total of all pages.
            int runningTotal = 0;
            foreach (var doc in _documents)
            {
                if (doc == _selectedDocument)
                {
                    runningTotal += Math.Max(0, _currentPage - 1);
                    break;
                }
                runningTotal += doc.PageCount;
            }
            return runningTotal;
        }

        private void OverlayCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_selectedDocument == null) return;
            // Drawing starts only in manual-draw mode or while Shift is held. Otherwise a click on
            // empty canvas does nothing.
            if (DrawManualToggle.IsChecked != true && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) return;

            _isDrawingManual = true;
            _drawStartPoint = e.GetPosition(OverlayCanvas);
            _activeDrawRect = new Rectangle
            {
                Stroke = new SolidColorBrush(Color.FromRgb(244, 63, 94)),
                StrokeThickness = 2.0,
                StrokeDashArray = new DoubleCollection { 4, 2 },
                Fill = new SolidColorBrush(Color.FromArgb(75, 244, 63, 94))
            };

            Canvas.SetLeft(_activeDrawRect, _drawStartPoint.X);
            Canvas.SetTop(_activeDrawRect, _drawStartPoint.Y);
            OverlayCanvas.Children.Add(_activeDrawRect);
            // Capturing the mouse keeps move and release events arriving at the canvas even when
            // the pointer leaves it during the drag.
            OverlayCanvas.CaptureMouse();
        }

        private void OverlayCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDrawingManual || _activeDrawRect == null) return;

            var cur = e.GetPosition(OverlayCanvas);
            // The rectangle is normalized for any drag direction and clamped to the canvas. For
            // example, dragging from (200,150) up and left to (120,90) gives left 120, top 90,
            // width 80 and height 60.
            var x = Math.Clamp(Math.Min(_drawStartPoint.X, cur.X), 0, OverlayCanvas.Width);
            var y = Math.Clamp(Math.Min(_drawStartPoint.Y, cur.Y), 0, OverlayCanvas.Height);
            var right = Math.Clamp(Math.Max(_drawStartPoint.X, cur.X), 0, OverlayCanvas.Width);
            var bottom = Math.Clamp(Math.Max(_drawStartPoint.Y, cur.Y), 0, OverlayCanvas.Height);

            Canvas.SetLeft(_activeDrawRect, x);
            Canvas.SetTop(_activeDrawRect, y);
            // Width and height stay at least 1 pixel while the drag has no extent yet.
            _activeDrawRect.Width = Math.Max(1, right - x);
            _activeDrawRect.Height = Math.Max(1, bottom - y);
        }

        private void OverlayCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isDrawingManual || _activeDrawRect == null || _selectedDocument == null) return;

            OverlayCanvas.ReleaseMouseCapture();
            _isDrawingManual = false;

            // The final geometry is read back from the temporary rectangle before it is removed.
            // The lasting box is drawn by RedrawOverlays from the new item.
            var left = Canvas.GetLeft(_activeDrawRect);
            var top = Canvas.GetTop(_activeDrawRect);
            var width = _activeDrawRect.Width;
            var height = _activeDrawRect.Height;

            OverlayCanvas.Children.Remove(_activeDrawRect);
            _activeDrawRect = null;

            // Drags smaller than 8 × 6 pixels are discarded, so a plain click adds no box.
            if (width >= 8 && height >= 6 && OverlayCanvas.Width > 0 && OverlayCanvas.Height > 0)
            {
                // Pixels are converted to fractions of the canvas so the box stays correct at any
                // zoom. For example, left 140 on a 700-pixel-wide canvas becomes 0.2.
                var newBounds = new NormalizedRect(left / OverlayCanvas.Width, top / OverlayCanvas.Height, width / OverlayCanvas.Width, height / OverlayCanvas.Height);
                var reason = (DefaultReasonCodeCombo.SelectedItem)?.ToString() ?? "Attorney-Client Privilege";

                // The snapshot is taken before the new item is added, so undo removes the box.
                PushUndoSnapshot(_selectedDocument);
                _selectedDocument.Redactions.Add(new RedactionItem
                {
                    PageNumber = _currentPage,
                    Category = PiiCategory.Manual,
                    Source = DetectionSource.ManualDraw,
                    Bounds = newBounds,
                    MatchedText = "[Manual Region]",
                    MaskedPreview = $"Manual Box (p.{_currentPage})",
                    ReasonCode = reason,
                    IsEnabled = true
                });

                _selectedDocument.NotifyRedactionCountsChanged();
                // The header counts every redaction, disabled ones included.
                DetectionsHeaderText.Text = $"DETECTED ITEMS ({_selectedDocument.Redactions.Count})";
                RedrawOverlays();
                if (BeforeAfterToggle.IsChecked == true) RefreshAfterVerificationPreviewAsync();
                SetStatus($"Added manual redaction box on page {_currentPage} ({reason}).");
            }
        }

        private async void PrevPage_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedDocument != null && _currentPage > 1)
            {
                _currentPage--;
                await RenderCurrentPageAsync();
            }
        }

        private async void NextPage_Click(object sender, RoutedEventArgs e)
        {
            // Next does nothing on the last page. Prev does nothing on page 1.
            if (_selectedDocument != null && _currentPage < _selectedDocument.PageCount)
            {
                _currentPage++;
                await RenderCurrentPageAsync();
            }
        }

        private void ZoomOut_Click(object sender, RoutedEventArgs e)
        {
            // Zoom moves in steps of 0.15 and is rounded to two decimals so repeated steps do not
            // drift. It has a floor of 0.4, so 0.5 goes to 0.4.
            _zoomScale = Math.Max(0.4, Math.Round(_zoomScale - 0.15, 2));
            ApplyZoomToSurface();
            RedrawOverlays();
        }

        private void ZoomIn_Click(object sender, RoutedEventArgs e)
        {
            // Zooming in stops at 2.5.
            _zoomScale = Math.Min(2.5, Math.Round(_zoomScale + 0.15, 2));
            ApplyZoomToSurface();
            RedrawOverlays();
        }

        private void ZoomFit_Click(object sender, RoutedEventArgs e)
        {
            // Fit is skipped when no page size is known yet or when the viewport is 40 pixels wide
            // or less.
            if (_renderedBaseWidth <= 0 || PreviewScrollViewer.ViewportWidth <= 40) return;
            var targetW = PreviewScrollViewer.ViewportWidth - 56.0;
            var targetH = PreviewScrollViewer.ViewportHeight - 56.0;
            var scaleByW = targetW / _renderedBaseWidth;
            var scaleByH = targetH / _renderedBaseHeight;
            // The smaller of the two ratios is used so the whole page fits inside the viewport
            // less 56 pixels of padding, kept between 0.4 and 2.0. For example, an 800 × 600
            // viewport and a 703.8 × 910.8 base give 744/703.8 ≈ 1.06 and 544/910.8 ≈ 0.60, so the
            // zoom becomes about 0.60.
            _zoomScale = Math.Clamp(Math.Min(scaleByW, scaleByH), 0.4, 2.0);
            ApplyZoomToSurface();
            RedrawOverlays();
        }

        private void DrawManualToggle_Changed(object sender, RoutedEventArgs e)
        {
            // The _isUiInitialized checks in these handlers skip events raised before the window
            // has finished setting up.
            if (!_isUiInitialized) return;
            OverlayCanvas.Cursor = DrawManualToggle.IsChecked == true ? Cursors.Cross : Cursors.Arrow;
        }

        private void SolidPreviewToggle_Changed(object sender, RoutedEventArgs e)
        {
            if (_isUiInitialized) RedrawOverlays();
        }

        private void KeepLast4_Changed(object sender, RoutedEventArgs e)
        {
            if (!_isUiInitialized) return;
            RedrawOverlays();
            // Keep-last-4 changes what would be covered, so the after view is refreshed as well.
            if (BeforeAfterToggle.IsChecked == true) RefreshAfterVerificationPreviewAsync();
        }

        private void RedactionColor_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_isUiInitialized) RedrawOverlays();
        }

        private void ToolkitTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isUiInitialized) RedrawOverlays();
        }
    }
}
