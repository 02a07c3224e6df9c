using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace VaultPDF.Services;

/// <summary>
/// Positions the shared <c>XGraphics</c> canvas so subsequent drawing lands in
/// the page's displayed/upright coordinate space, regardless of the page's
/// <c>/Rotate</c> value or a non-standard <c>/CropBox</c>.
/// </summary>
public static class PdfPageCanvasHelper
{
    /// <summary>
    /// Applies the translate+rotate so the visible crop area becomes an upright
    /// canvas. Must be called before any drawing on <paramref name="gfx"/>.
    ///
    /// Returns the visible canvas's own dimensions (points) after rotation:
    /// for 90/270 the visible width equals the crop box's *height*, not
    /// its width.
    /// </summary>
    public static (double CanvasWidth, double CanvasHeight) BeginUprightVisibleCanvas(XGraphics gfx, PdfPage page)
    {
        // Falls back to the MediaBox when no usable CropBox is set.
        var cropBox = page.Elements.ContainsKey("/CropBox") ? page.CropBox : page.MediaBox;
        if (cropBox.IsEmpty)
        {
            cropBox = page.MediaBox;
        }
        double cropX = cropBox.X1;
        // PDF y runs upward from the bottom, while the canvas y runs downward. The crop's top edge
        // therefore sits at the page height minus Y2.
        double cropY = page.Height.Point - cropBox.Y2;
        double cropW = cropBox.Width;
        double cropH = cropBox.Height;

        // Normalizes negative /Rotate values, so -90 is handled as 270.
        int degrees = ((page.Rotate % 360) + 360) % 360;

        // Each case moves the origin to the crop corner that appears top-left once the page is
        // displayed rotated clockwise, then turns the axes to match. For 90 and 270 the returned
        // width and height are swapped.
        switch (degrees)
        {
            case 90:
                gfx.TranslateTransform(cropX, cropY + cropH);
                gfx.RotateTransform(-90);
                return (cropH, cropW);
            case 180:
                gfx.TranslateTransform(cropX + cropW, cropY + cropH);
                gfx.RotateTransform(180);
                return (cropW, cropH);
            case 270:
                gfx.TranslateTransform(cropX + cropW, cropY);
                gfx.RotateTransform(90);
                return (cropH, cropW);
            default:
                gfx.TranslateTransform(cropX, cropY);
                return (cropW, cropH);
        }
    }
}
