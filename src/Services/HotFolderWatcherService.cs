/*
 * Watches one folder for PDFs and runs each new file through detection, redaction and optional
 * Bates stamping. Results go to a Processed subfolder and originals move to Originals_Archive.
 * Start wires FileSystemWatcher events and a startup scan to ProcessDroppedFileAsync, which is
 * called fire-and-forget. A case-insensitive in-flight set drops duplicate calls for the same
 * path, and a one-slot semaphore lets only one file be processed at a time. Settings are pulled
 * from the caller's delegates for each file, and the Bates counter carries over from file to file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using VaultPDF.Models;

namespace VaultPDF.Services;

public sealed class HotFolderWatcherService : IDisposable
{
    private readonly PiiDetectionService _piiService;
    private readonly PdfRedactionService _redactionService;
    private readonly BatesStampService _batesService;
    /// <summary>
    /// Keyed by full path. The entry is removed when processing ends, so the same name dropped
    /// again later is handled anew.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _inFlight = new(StringComparer.OrdinalIgnoreCase);
    private readonly SemaphoreSlim _processGate = new(1, 1);

    private FileSystemWatcher? _watcher;
    private Func<RedactionSettings>? _redactionSettingsProvider;
    private Func<BatesSettings?>? _batesSettingsProvider;
    private Action<int>? _batesCounterCallback;
    private int _batesCounter = 1;

    public string WatchFolder { get; private set; } = string.Empty;
    public bool IsWatching => _watcher?.EnableRaisingEvents == true;

    public event Action<string>? OnLog;
    public event Action<string, string, int>? OnFileProcessed;

    public HotFolderWatcherService(PiiDetectionService piiService, PdfRedactionService redactionService, BatesStampService batesService)
    {
        _piiService = piiService;
        _redactionService = redactionService;
        _batesService = batesService;
    }

    public void Start(
        string folderPath,
        Func<RedactionSettings> redactionSettingsProvider,
        Func<BatesSettings?> batesSettingsProvider,
        int startBatesNumber,
        Action<int>? batesCounterCallback = null)
    {
        // Stopping first means a second Start replaces the old watcher rather than leaving two
        // raising events.
        Stop();
        Directory.CreateDirectory(folderPath);
        Directory.CreateDirectory(Path.Combine(folderPath, "Processed"));
        Directory.CreateDirectory(Path.Combine(folderPath, "Originals_Archive"));

        WatchFolder = folderPath;
        _redactionSettingsProvider = redactionSettingsProvider;
        _batesSettingsProvider = batesSettingsProvider;
        // Each Start resets the counter, which the stamp step below detects so it does not
        // overwrite the new value.
        _batesCounter = startBatesNumber;
        _batesCounterCallback = batesCounterCallback;

        _watcher = new FileSystemWatcher(folderPath, "*.pdf")
        {
            IncludeSubdirectories = false,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.CreationTime,
            EnableRaisingEvents = true
        };

        _watcher.Created += (_, e) => _ = ProcessDroppedFileAsync(e.FullPath);
        // The check keeps only renames whose new name ends in .pdf.
        _watcher.Renamed += (_, e) =>
        {
            if (e.FullPath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                _ = ProcessDroppedFileAsync(e.FullPath);
        };

        OnLog?.Invoke($"[{DateTime.Now:HH:mm:ss}] Watching '{folderPath}' for incoming PDFs...");

        // Catch files already sitting in the folder on startup.
        foreach (var existing in Directory.GetFiles(folderPath, "*.pdf"))
            _ = ProcessDroppedFileAsync(existing);
    }

    public void Stop()
    {
        if (_watcher != null)
        {
            // Events are turned off before disposal. The pause message is logged only when a
            // watcher actually existed.
            _watcher.EnableRaisingEvents = false;
            _watcher.Dispose();
            _watcher = null;
            OnLog?.Invoke($"[{DateTime.Now:HH:mm:ss}] Hot Folder paused.");
        }
    }

    public async Task ProcessDroppedFileAsync(string pdfPath)
    {
        if (string.IsNullOrWhiteSpace(pdfPath) || !File.Exists(pdfPath))
            return;

        // A path already being handled returns at once, absorbing the Created, Renamed and
        // startup-scan calls that can all arrive for one file.
        if (!_inFlight.TryAdd(pdfPath, 0))
            return;

        var gateTaken = false;
        try
        {
            // The wait for the writer happens before taking the gate, so files still being copied
            // do not hold up the one being processed. gateTaken makes the finally block release
            // the semaphore only if it was acquired.
            await WaitForFileReadyAsync(pdfPath);
            await _processGate.WaitAsync();
            gateTaken = true;
            // Checked again because the file may have been moved or deleted while this call waited
            // for the gate.
            if (!File.Exists(pdfPath))
                return;

            var fileName = Path.GetFileName(pdfPath);
            var baseName = Path.GetFileNameWithoutExtension(fileName);
            var processedDir = Path.Combine(WatchFolder, "Processed");
            var archiveDir = Path.Combine(WatchFolder, "Originals_Archive");

            Directory.CreateDirectory(processedDir);
            Directory.CreateDirectory(archiveDir);

            OnLog?.Invoke($"[{DateTime.Now:HH:mm:ss}] Detected '{fileName}' — scanning & redacting offline...");

            // Settings are read per file, so changes apply from the next file on. A missing
            // provider falls back to default settings, and null Bates settings mean no stamping.
            var settings = _redactionSettingsProvider?.Invoke() ?? new RedactionSettings();
            var batesSettings = _batesSettingsProvider?.Invoke();

            var scanResult = await _piiService.ScanDocumentAsync(pdfPath, settings);
            var finalOut = Path.Combine(processedDir, baseName + "_PROCESSED.pdf");
            // A later file with the same name gets the time appended, so the earlier output stays.
            if (File.Exists(finalOut))
                finalOut = Path.Combine(processedDir, $"{baseName}_PROCESSED_{DateTime.Now:yyyyMMdd_HHmmss}.pdf");
            var tempOut = Path.Combine(processedDir, $"_tmp_{baseName}_{Guid.NewGuid():N}.pdf");
            // With Bates stamping, redaction writes to a uniquely named temp file that the stamp
            // step reads; without it, redaction writes straight to the final path.
            var redactTarget = batesSettings != null ? tempOut : finalOut;

            var result = await _redactionService.ApplyRedactionsAsync(pdfPath, redactTarget, scanResult.Detections, settings);

            if (batesSettings != null)
            {
                try
                {
                    var counterUsed = _batesCounter;
                    var batesResult = _batesService.StampDocument(redactTarget, finalOut, batesSettings, counterUsed);
                    // The counter advances only after a successful stamp, and only when Start has
                    // not reset it meanwhile. The callback lets the caller persist the next number.
                    if (_batesCounter == counterUsed)
                    {
                        _batesCounter = batesResult.NextCounterNumber;
                        _batesCounterCallback?.Invoke(_batesCounter);
                    }
                }
                finally
                {
                    // Deleted when the stamp fails too, so temp files do not pile up in Processed.
                    try { File.Delete(redactTarget); } catch { }
                }
            }

            var archivePath = Path.Combine(archiveDir, $"{baseName}_{DateTime.Now:yyyyMMdd_HHmmss}.pdf");
            // The original is archived only after the output is written. If an earlier step
            // throws, the original stays in the watch folder, the error is logged, and the file is
            // picked up again only by a later event or Start scan.
            File.Move(pdfPath, archivePath, overwrite: true);

            OnLog?.Invoke($"[{DateTime.Now:HH:mm:ss}] Completed '{fileName}': {result.RedactionsApplied} redactions -> Processed\\{Path.GetFileName(finalOut)}");
            OnFileProcessed?.Invoke(fileName, finalOut, result.RedactionsApplied);
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"[{DateTime.Now:HH:mm:ss}] Error processing '{Path.GetFileName(pdfPath)}': {ex.Message}");
        }
        finally
        {
            if (gateTaken)
                _processGate.Release();

            _inFlight.TryRemove(pdfPath, out _);
        }
    }

    /// <summary>
    /// Polls up to 20 times at 250 ms (about 5 seconds) for an exclusive, non-empty open. If none
    /// succeeds it returns anyway and the caller carries on, so later failures are caught and
    /// logged there.
    /// </summary>
    private static async Task WaitForFileReadyAsync(string path)
    {
        for (var i = 0; i < 20; i++)
        {
            try
            {
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
                if (fs.Length > 0)
                    return;
            }
            catch
            {
                // still locked by writer
            }

            await Task.Delay(250);
        }
    }

    /// <summary>
    /// Disposal only stops the watcher.
    /// </summary>
    public void Dispose() => Stop();
}
