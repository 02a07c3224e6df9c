/*
 * Carries one rendered page: PNG image bytes, its pixel size, and the page size in points.
 */
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace VaultPDF.Services;

public sealed record RenderedPdfPage(
    byte[] PngBytes,
    int PixelWidth,
    int PixelHeight,
    double PageWidthPoints,
    double PageHeightPoints);
