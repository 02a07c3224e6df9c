using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using VaultPDF.Models;

namespace VaultPDF.Services;

/// <summary>Rotate, move, and delete individual PDF pages.</summary>
public sealed class PageOrganizerService
{
    /// <summary>
    /// Renders at most maxPages thumbnails at 36 DPI, numbered from 1. Later pages get no entry.
    /// Cancellation is checked before each render and throws, so the caller never receives a
    /// partial list.
    /// </summary>
    public async System.Threading.Tasks.Task<System.Collections.Generic.List<PageThumbnailInfo>> RenderThumbnailsAsync(
        string pdfPath,
        PdfRenderService renderService,
        int maxPages = 60,
        System.Threading.CancellationToken cancellationToken = default)
    {
        var thumbnails = new System.Collections.Generic.List<PageThumbnailInfo>();
        var doc = await renderService.LoadWinRtDocumentAsync(pdfPath);
        // The WinRT page count is unsigned and must be cast before capping it with maxPages.
        int count = System.Math.Min((int)doc.PageCount, maxPages);
        for (int p = 1; p <= count; p++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var rendered = await renderService.RenderPageFromDocumentAsync(doc, p, 36);
            var img = PdfRenderService.BytesToBitmapImage(rendered.PngBytes);
            thumbnails.Add(new PageThumbnailInfo(p, img, $"Page {p}"));
        }
        return thumbnails;
    }

    /// <summary>Add <paramref name="deltaDegrees"/> to the page's Rotate value, normalized.</summary>
    public string RotatePage(string pdfPath, int pageNum1Based, int deltaDegrees)
    {
        // The edited document is saved to a sibling temp file first. It is copied over the
        // original only after the using block has closed the reader's handle on that file.
        string tempPath = pdfPath + ".tmp_rot.pdf";
        using (var doc = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Modify))
        {
            // Out-of-range page numbers clamp to the first or last page instead of throwing. For
            // example, 0 selects page 1.
            int idx = System.Math.Clamp(pageNum1Based - 1, 0, doc.PageCount - 1);
            var page = doc.Pages[idx];
            int current = page.Rotate;
            // In C#, % keeps the sign of the dividend, so 360 is added to land in 0..359. For
            // example, 90 + (-180) gives -90, which becomes 270.
            page.Rotate = ((current + deltaDegrees) % 360 + 360) % 360;
            doc.Save(tempPath);
        }
        System.IO.File.Copy(tempPath, pdfPath, overwrite: true);
        System.IO.File.Delete(tempPath);
        return pdfPath;
    }

    /// <summary>
    /// Move a page from <paramref name="fromPage1Based"/> to <paramref name="toPage1Based"/>.
    /// Both are 1-based; <paramref name="toPage1Based"/> is the new position.
    /// </summary>
    public string MovePage(string pdfPath, int fromPage1Based, int toPage1Based)
    {
        string tempPath = pdfPath + ".tmp_move.pdf";
        // Import mode is needed to pass these pages to AddPage on another document.
        using (var source = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Import))
        using (var target = new PdfDocument())
        {
            int total = source.PageCount;
            // With zero or one page, or when both positions clamp to the same index, the file is
            // not rewritten.
            if (total <= 1) return pdfPath;
            int from = System.Math.Clamp(fromPage1Based - 1, 0, total - 1);
            int to = System.Math.Clamp(toPage1Based - 1, 0, total - 1);
            if (from == to) return pdfPath;

            // The moved page is removed first and then inserted into the shortened list, so it
            // ends exactly at index "to". For 4 pages with from=0 and to=2: [0,1,2,3] becomes
            // [1,2,3], then [1,2,0,3].
            var order = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Range(0, total));
            int moved = order[from];
            order.RemoveAt(from);
            order.Insert(to, moved);

            foreach (int i in order)
            {
                target.AddPage(source.Pages[i]);
            }
            target.Save(tempPath);
        }
        System.IO.File.Copy(tempPath, pdfPath, overwrite: true);
        System.IO.File.Delete(tempPath);
        return pdfPath;
    }

    /// <summary>
    /// Returns the page count left after deletion. An out-of-range page number deletes the first or
    /// last page.
    /// </summary>
    public int DeletePage(string pdfPath, int pageNum1Based)
    {
        string tempPath = pdfPath + ".tmp_del.pdf";
        int remaining;
        using (var source = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Import))
        using (var target = new PdfDocument())
        {
            // This refuses so the saved file always keeps at least one page. It also throws for an
            // empty document.
            if (source.PageCount <= 1)
                throw new System.InvalidOperationException("Cannot delete the only remaining page of a PDF.");

            int skipIdx = System.Math.Clamp(pageNum1Based - 1, 0, source.PageCount - 1);
            for (int i = 0; i < source.PageCount; i++)
            {
                if (i == skipIdx) continue;
                target.AddPage(source.Pages[i]);
            }
            remaining = target.PageCount;
            target.Save(tempPath);
        }

        System.IO.File.Copy(tempPath, pdfPath, overwrite: true);
        System.IO.File.Delete(tempPath);
        return remaining;
    }

    /// <summary>
    /// Detects pages whose rendered content covers at most
    /// <paramref name="blankThresholdPercent"/>% of the page — i.e., effectively
    /// blank — and removes them. Returns the number of removed pages and the
    /// number of pages left.
    /// </summary>
    public async System.Threading.Tasks.Task<(int Removed, int Remaining)> DeleteBlankPagesAsync(
        string pdfPath,
        double blankThresholdPercent,
        PdfRenderService renderService,
        System.Collections.Generic.ICollection<int> removedPageNumbers = null)
    {
        // The percent is clamped to 0.05..5 and converted to a fraction. For example, 1.0 becomes
        // 0.01, so a page with at most 1% inked samples counts as blank.
        double threshold = System.Math.Clamp(blankThresholdPercent, 0.05, 5.0) / 100.0;
        var blankIndices = new System.Collections.Generic.HashSet<int>();

        // One document open for the entire scan; per-page renders then
        // reuse the same PdfDocument instead of re-opening for every page.
        var winRtDoc = await renderService.LoadWinRtDocumentAsync(pdfPath);
        uint total = winRtDoc.PageCount;
        for (int p = 1; p <= (int)total; p++)
        {
            // Indices are stored 0-based to match PdfSharp's page index in the copy loop below.
            var rendered = await renderService.RenderPageFromDocumentAsync(winRtDoc, p, 72);
            double ink = ComputeInkRatio(rendered.PngBytes);
            if (ink <= threshold) blankIndices.Add(p - 1);
        }

        // If every page is blank, removing them would leave an empty document, so nothing is
        // removed, just as when no page is blank. In both cases removedPageNumbers is left
        // untouched.
        if (blankIndices.Count == 0 || blankIndices.Count >= (int)total)
            return (0, (int)total);

        string tempPath = pdfPath + ".tmp_clean.pdf";
        int remaining;
        using (var source = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Import))
        using (var target = new PdfDocument())
        {
            for (int i = 0; i < source.PageCount; i++)
            {
                if (blankIndices.Contains(i)) continue;
                target.AddPage(source.Pages[i]);
            }
            remaining = target.PageCount;
            target.Save(tempPath);
        }

        System.IO.File.Copy(tempPath, pdfPath, overwrite: true);
        System.IO.File.Delete(tempPath);

        // Numbers are reported only after the file has been replaced, in ascending order.
        if (removedPageNumbers is not null)
        {
            foreach (var idx in System.Linq.Enumerable.OrderBy(blankIndices, i => i))
                removedPageNumbers.Add(idx + 1); // 1-based for the UI
        }

        return (blankIndices.Count, remaining);
    }

    /// <summary>
    /// Rotates a single scanned page by its estimated skew angle so the text
    /// lines come out horizontal, in place. The result is embedded as a full
    /// page-size image on a white background.
    /// </summary>
    public async System.Threading.Tasks.Task<double> AutoDeskewPageAsync(
        string pdfPath,
        int pageNum1Based,
        PdfRenderService renderService)
    {
        // The font resolver is set up before any PdfSharp drawing happens below.
        WindowsFontResolver.EnsureRegistered();

        // 150 DPI render, not a small thumbnail: skew estimation, like OCR,
        // does way better on a real image than on a heavily downsampled one.
        var rendered = await renderService.RenderPageAsync(pdfPath, pageNum1Based, 150);

        using var ms = new System.IO.MemoryStream(rendered.PngBytes);
        System.Windows.Media.Imaging.BitmapSource bgra = new System.Windows.Media.Imaging.PngBitmapDecoder(
            ms, System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
            System.Windows.Media.Imaging.BitmapCacheOption.OnLoad).Frames[0];
        // Later steps read each pixel as 4 bytes in B,G,R,A order, so other decoded formats are
        // converted first.
        if (bgra.Format != System.Windows.Media.PixelFormats.Bgra32)
            bgra = new System.Windows.Media.Imaging.FormatConvertedBitmap(bgra, System.Windows.Media.PixelFormats.Bgra32, null, 0);

        double angleDeg = EstimateSkewAngle(bgra);
        // The estimate moves in 0.5° steps, so this only rejects a zero estimate. In that case the
        // file is left unchanged and 0 is returned.
        if (System.Math.Abs(angleDeg) < 0.25) return 0.0;

        // Rotating by the negative of the measured skew cancels it.
        var rotated = RotateBgraAboutCenter(bgra, -angleDeg);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rotated));
        using var outMs = new System.IO.MemoryStream();
        encoder.Save(outMs);
        byte[] rotatedPng = outMs.ToArray();

        string tempPath = pdfPath + ".tmp_deskew.pdf";
        using (var source = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Import))
        using (var target = new PdfDocument())
        {
            for (int i = 0; i < source.PageCount; i++)
            {
                // Every other page is copied unchanged. The target page is rebuilt as a single 150
                // DPI raster at the original point size, so its text and vector content are lost.
                if (i != pageNum1Based - 1)
                {
                    target.AddPage(source.Pages[i]);
                    continue;
                }

                var newPage = target.AddPage();
                newPage.Width = XUnit.FromPoint(rendered.PageWidthPoints);
                newPage.Height = XUnit.FromPoint(rendered.PageHeightPoints);
                using var gfx = XGraphics.FromPdfPage(newPage);
                // The white fill goes first so any transparent pixels in the image show as white.
                gfx.DrawRectangle(XBrushes.White, 0, 0, rendered.PageWidthPoints, rendered.PageHeightPoints);
                using var imgMs = new System.IO.MemoryStream(rotatedPng, 0, rotatedPng.Length, writable: false, publiclyVisible: true);
                using var xImg = XImage.FromStream(imgMs);
                gfx.DrawImage(xImg, 0, 0, rendered.PageWidthPoints, rendered.PageHeightPoints);
            }
            target.Save(tempPath);
        }

        System.IO.File.Copy(tempPath, pdfPath, overwrite: true);
        System.IO.File.Delete(tempPath);
        return System.Math.Round(angleDeg, 2);
    }

    /// <summary>
    /// Rotates <paramref name="bgra"/> by <paramref name="angleDeg"/> degrees
    /// about its center. Inverse-mapped with bilinear interpolation so the edges
    /// stay smooth; empty corners outside the original extents are filled
    /// with opaque white, because a scanned page's background is white.
    /// </summary>
    public static System.Windows.Media.Imaging.BitmapSource RotateBgraAboutCenter(
        System.Windows.Media.Imaging.BitmapSource bgra, double angleDeg)
    {
        if (bgra.Format != System.Windows.Media.PixelFormats.Bgra32)
            bgra = new System.Windows.Media.Imaging.FormatConvertedBitmap(bgra, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        int w = bgra.PixelWidth;
        int h = bgra.PixelHeight;

        // The stride is w*4 with no row padding, and CopyPixels is asked for exactly that layout.
        int stride = w * 4;
        var src = new byte[stride * h];
        bgra.CopyPixels(src, stride, 0);
        var dst = new byte[stride * h];

        double rad = angleDeg * System.Math.PI / 180.0;
        double cos = System.Math.Cos(rad);
        double sin = System.Math.Sin(rad);
        // The center sits between pixel centers. For example, w=4 gives cx=1.5, so the columns
        // mirror symmetrically.
        double cx = (w - 1) / 2.0;
        double cy = (h - 1) / 2.0;

        for (int dy = 0; dy < h; dy++)
        {
            double ry0 = dy - cy;
            int dstRow = dy * stride;
            for (int dx = 0; dx < w; dx++)
            {
                double rx0 = dx - cx;

                // Destination pixel center back into source coordinates.
                double sxf = rx0 * cos + ry0 * sin + cx;
                // This is an inverse mapping: each destination pixel samples the source rotated by
                // -angleDeg. Every output pixel is written once, leaving no holes.
                double syf = -rx0 * sin + ry0 * cos + cy;
                int o = dstRow + dx * 4;

                int x0 = (int)System.Math.Floor(sxf);
                int y0 = (int)System.Math.Floor(syf);

                // Bilinear sampling also reads x0+1 and y0+1, so the last source row and column
                // are excluded as well and come out white.
                if (x0 < 0 || y0 < 0 || x0 >= w - 1 || y0 >= h - 1)
                {
                    dst[o] = dst[o + 1] = dst[o + 2] = 255;
                    dst[o + 3] = 255;
                    continue;
                }

                double fx = sxf - x0;
                double fy = syf - y0;

                int i00 = y0 * stride + x0 * 4;
                int i10 = i00 + 4;
                int i01 = i00 + stride;
                int i11 = i01 + 4;

                // Only B, G and R are interpolated. Alpha is forced to 255 so the result is fully
                // opaque.
                for (int k = 0; k < 3; k++)
                {
                    double top = src[i00 + k] + (src[i10 + k] - src[i00 + k]) * fx;
                    double bot = src[i01 + k] + (src[i11 + k] - src[i01 + k]) * fx;
                    double v = top + (bot - top) * fy;
                    dst[o + k] = (byte)System.Math.Clamp(System.Math.Round(v), 0, 255);
                }
                dst[o + 3] = 255;
            }
        }

        var result = System.Windows.Media.Imaging.BitmapSource.Create(
            w, h, bgra.DpiX, bgra.DpiY,
            System.Windows.Media.PixelFormats.Bgra32, null, dst, stride);
        // Freezing makes the bitmap immutable and usable from threads other than the one that
        // created it.
        result.Freeze();
        return result;
    }

    /// <summary>
    /// Same rotation as <see cref="RotateBgraAboutCenter"/>, but applied to a
    /// normalized rect instead of pixels - every corner rotated about the page
    /// center, then the result's axis-aligned bounding box taken. Used to keep a
    /// pending region annotation glued to its document content when the page it
    /// was drawn on gets auto-deskewed out from under it.
    /// </summary>
    public static VaultPDF.Models.NormalizedRect RotateNormalizedRectAboutCenter(
        VaultPDF.Models.NormalizedRect r, double angleDeg, int pixelWidth, int pixelHeight)
    {
        // This is the forward rotation, the inverse of the sampling in RotateBgraAboutCenter.
        // Passing it the same angle moves the rect along with the rotated pixels.
        double rad = angleDeg * System.Math.PI / 180.0;
        double cos = System.Math.Cos(rad);
        double sin = System.Math.Sin(rad);
        double cx = (pixelWidth - 1) / 2.0;
        double cy = (pixelHeight - 1) / 2.0;

        // The bounding box of the four rotated corners grows with the angle. A square turned by
        // 45° gets a box about 1.41 times as wide.
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        var corners = new[]
        {
            (r.X, r.Y), (r.Right, r.Y), (r.X, r.Bottom), (r.Right, r.Bottom),
        };
        foreach (var (nx, ny) in corners)
        {
            double px = nx * pixelWidth - cx;
            double py = ny * pixelHeight - cy;
            double rx = px * cos - py * sin + cx;
            double ry = px * sin + py * cos + cy;
            minX = System.Math.Min(minX, rx);
            maxX = System.Math.Max(maxX, rx);
            minY = System.Math.Min(minY, ry);
            maxY = System.Math.Max(maxY, ry);
        }

        // Corners rotated off the page are cut to the unit square.
        double nminX = System.Math.Clamp(minX / pixelWidth, 0, 1);
        double nminY = System.Math.Clamp(minY / pixelHeight, 0, 1);
        double nmaxX = System.Math.Clamp(maxX / pixelWidth, 0, 1);
        double nmaxY = System.Math.Clamp(maxY / pixelHeight, 0, 1);
        // The width and height never drop below 0.002 of the page, even when clamping collapses
        // the box.
        return new VaultPDF.Models.NormalizedRect(
            nminX, nminY,
            System.Math.Max(0.002, nmaxX - nminX),
            System.Math.Max(0.002, nmaxY - nminY)).Expand(0.003, 0.003);
    }

    /// <summary>
    /// Rotates a normalized rect for a quarter-turn page rotation (same
    /// <paramref name="deltaDegrees"/> the caller passes to
    /// <see cref="RotatePage"/>) — such rotations don't need any
    /// interpolation; a rect just swaps/reflects within the same unit
    /// square, unlike an arbitrary skew angle.
    /// </summary>
    public static VaultPDF.Models.NormalizedRect RotateNormalizedRectQuarterTurns(
        VaultPDF.Models.NormalizedRect r, int deltaDegrees)
    {
        // This is the same normalization as RotatePage, so -90 acts as 270. Any value that is not
        // a multiple of 90 returns r unchanged.
        int d = ((deltaDegrees % 360) + 360) % 360;
        return d switch
        {
            90 => new VaultPDF.Models.NormalizedRect(1.0 - r.Bottom, r.X, r.Height, r.Width),
            180 => new VaultPDF.Models.NormalizedRect(1.0 - r.Right, 1.0 - r.Bottom, r.Width, r.Height),
            270 => new VaultPDF.Models.NormalizedRect(r.Y, 1.0 - r.Right, r.Height, r.Width),
            _ => r,
        };
    }

    /// <summary>
    /// Picks the rotation angle (degrees, within ±5°) that makes dark
    /// horizontal "lines" in the page's luminance sum as crisply as
    /// possible: sum-of-squares of every row's dark-pixel count, the same
    /// idea as a projection profile peak without allocating a W×H
    /// accumulator per candidate angle. Row steps subsample every third
    /// line both to keep this fast and because text lines are several
    /// pixels tall each, so skipping lines doesn't blur the peak.
    /// </summary>
    private static double EstimateSkewAngle(System.Windows.Media.Imaging.BitmapSource bgra)
    {
        int w = bgra.PixelWidth;
        int h = bgra.PixelHeight;
        int stride = w * 4;
        var pixels = new byte[stride * h];
        bgra.CopyPixels(pixels, stride, 0);

        var dark = new System.Collections.Generic.List<(double dx, double dy)>();
        double cx = w / 2.0, cy = h / 2.0;
        // Samples every third pixel inside the middle 10/12 of each axis, so page margins and
        // borders are skipped.
        for (int y = h / 12; y < h * 11 / 12; y += 3)
        {
            int row = y * stride;
            for (int x = w / 12; x < w * 11 / 12; x += 3)
            {
                int o = row + x * 4;
                // Integer luminance is about 0.3R + 0.6G + 0.1B. Samples below 165 count as dark.
                int lum = (pixels[o + 2] * 3 + pixels[o + 1] * 6 + pixels[o]) / 10;
                if (lum < 165) dark.Add((x - cx, y - cy));
            }
        }
        // With fewer than 80 dark samples there is too little content to measure, so the result is
        // 0, which the caller treats as no skew.
        if (dark.Count < 80) return 0;

        double best = 0, bestScore = -1;
        // Each bucket spans 3 pixel rows. The spare buckets and the bounds check below absorb
        // projections that land slightly outside the image.
        int rows = h / 3 + 2;
        // Tests 21 candidates. The 0.5 step is exact in binary, so theta reaches 5.0 exactly.
        for (double theta = -5.0; theta <= 5.0; theta += 0.5)
        {
            double rad = theta * System.Math.PI / 180.0;
            double s = System.Math.Sin(rad);
            double c = System.Math.Cos(rad);

            var rowCounts = new int[rows];
            foreach (var (dx, dy) in dark)
            {
                // Dark points are projected onto the vertical axis rotated by theta. At the right
                // angle, each text line falls into only a few buckets.
                double rot = -dx * s + dy * c;
                int ri = (int)((rot + cy) / 3.0);
                if (ri >= 0 && ri < rows) rowCounts[ri]++;
            }

            double score = 0;
            for (int i = 0; i < rows; i++)
            {
                // Summing squares rewards concentration. Ten points in one bucket score 100, while
                // the same ten spread over ten buckets score 10.
                score += (double)rowCounts[i] * rowCounts[i];
            }
            // Because the comparison is strict, a tie keeps the earlier, more negative angle.
            if (score > bestScore)
            {
                bestScore = score;
                best = theta;
            }
        }
        return best;
    }

    /// <summary>
    /// Returns the inked fraction of the sampled pixels, from 0 to 1, in the same units as the
    /// blank threshold.
    /// </summary>
    private static double ComputeInkRatio(byte[] pngBytes)
    {
        using var ms = new System.IO.MemoryStream(pngBytes);
        var decoder = new System.Windows.Media.Imaging.PngBitmapDecoder(
            ms,
            System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
            System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
        System.Windows.Media.Imaging.BitmapSource frame = decoder.Frames[0];
        if (frame.Format != System.Windows.Media.PixelFormats.Bgra32)
            frame = new System.Windows.Media.Imaging.FormatConvertedBitmap(frame, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        int w = frame.PixelWidth;
        int h = frame.PixelHeight;
        int stride = w * 4;
        var pixels = new byte[stride * h];
        frame.CopyPixels(pixels, stride, 0);

        // Treat anything darker than near-white as "ink", so faint
        // scanner noise doesn't count as content.
        const int inkThreshold = 238;
        long inkPixels = 0;
        long totalPixels = 0;
        // Sub-sample: checking every other pixel is plenty accurate for a
        // binary "is this blank" call and cuts the cost by ~4x.
        // Ignore a thin border: scanner edge artifacts shouldn't count as content.
        for (int y = h / 25; y < h * 24 / 25; y += 2)
        {
            int row = y * stride;
            for (int x = w / 25; x < w * 24 / 25; x += 2)
            {
                int o = row + x * 4;
                // A pixel counts as ink if any color channel falls below the threshold. Alpha is
                // ignored.
                if (pixels[o] < inkThreshold || pixels[o + 1] < inkThreshold || pixels[o + 2] < inkThreshold)
                {
                    inkPixels++;
                }
                totalPixels++;
            }
        }
        // An image too small to yield any samples reports 0, which counts as blank.
        return totalPixels == 0 ? 0.0 : (double)inkPixels / totalPixels;
    }
}
