using System.Collections.ObjectModel;

namespace VaultPDF.Models;

/// <summary>One queued PDF with its redactions and the state of its last run.</summary>
public sealed class BatchDocument : ObservableModel
{
    private string _filePath = string.Empty;
    private int _pageCount;
    private DocumentStatus _status = DocumentStatus.Queued;
    private string _statusMessage = "Queued";
    private string _batesRange = string.Empty;
    private string? _redactedFilePath;

    /// <summary>The file the window edits; a working copy once pages were changed.</summary>
    public string FilePath
    {
        get => _filePath;
        set
        {
            if (SetField(ref _filePath, value)) OnPropertyChanged(nameof(FileName));
        }
    }

    public string FileName => Path.GetFileName(FilePath);

    public int PageCount
    {
        get => _pageCount;
        set => SetField(ref _pageCount, value);
    }

    public ObservableCollection<RedactionItem> Redactions { get; } = new();

    public DocumentStatus Status
    {
        get => _status;
        set => SetField(ref _status, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set => SetField(ref _statusMessage, value);
    }

    public bool IsScannedDocument { get; set; }

    /// <summary>The redacted copy; assigning a new one means the document was redacted again.</summary>
    public string? RedactedFilePath
    {
        get => _redactedFilePath;
        set
        {
            _redactedFilePath = value;
            if (!string.IsNullOrEmpty(value)) RedactionOutOfDate = false;
        }
    }

    public bool RedactionOutOfDate { get; set; }
    /// <summary>The file the user queued, kept when FilePath moves to a working copy.</summary>
    public string? OriginalFilePath { get; set; }
    public string? LastOutputPath { get; set; }

    public string BatesRange
    {
        get => _batesRange;
        set => SetField(ref _batesRange, value);
    }

    public int ActiveRedactionCount => Redactions.Count(r => r.IsEnabled);

    public void NotifyRedactionCountsChanged() => OnPropertyChanged(nameof(ActiveRedactionCount));

    /// <summary>
    /// What every tool reads: the redacted copy once one is assigned, even when that file is gone,
    /// so a tool never falls back to the unredacted original.
    /// </summary>
    public string ToolInputPath => string.IsNullOrEmpty(RedactedFilePath) ? FilePath : RedactedFilePath;

    public bool HasRedactedCopy => !string.IsNullOrEmpty(RedactedFilePath) && File.Exists(RedactedFilePath);
}
