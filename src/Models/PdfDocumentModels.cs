/*
 * Enumerations for a document's processing lifecycle, the ways pages are split into outputs, and
 * where on a page a stamp is placed.
 */
using System.Text.Json.Serialization;


namespace VaultPDF.Models;

public enum DocumentStatus
{
    Queued,
    Scanning,
    Ready,
    Processing,
    Completed,
    Error
}

public enum SplitMode
{
    EveryNPages,
    CustomRanges,
    ExtractPages,
    MergeAll,
    BlankPageOrSeparator
}

public enum StampPosition
{
    BottomRight,
    BottomLeft,
    BottomCenter,
    TopRight,
    TopLeft,
    TopCenter
}
