/*
 * Collects files with a matching extension that are created in or renamed into the top level of
 * one folder, and a one-shot timer restarted on each arrival raises them as one batch after two
 * quiet seconds. Before raising, each file is polled until it can be opened exclusively or a
 * minute passes. Stop or Dispose drops pending files. The events fire on the watcher's and the
 * timer's threads, not on the caller's.
 */
using WpdConverter.Core.Models;

namespace WpdConverter.Core.Services;

/// <summary>
/// Watches one folder (not its subfolders) for new Lotus files. Files that arrive close together
/// are raised as one batch once the folder has been quiet for a moment and each file can be opened.
/// </summary>
public class WatchFolderService : IDisposable
{
    private static readonly TimeSpan QuietPeriod = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan ReadyTimeout = TimeSpan.FromMinutes(1);

    private readonly ProductProfile _product;
    private readonly object _lock = new();
    /// <summary>
    /// Case-insensitive, so a create and a rename of the same path in one window give one entry.
    /// </summary>
    private readonly HashSet<string> _pending = new(StringComparer.OrdinalIgnoreCase);
    private FileSystemWatcher? _watcher;
    private Timer? _timer;

    public WatchFolderService(ProductProfile product)
    {
        _product = product;
    }

    public event EventHandler<string>? StatusChanged;
    public event EventHandler<List<string>>? FilesDetected;

    public bool IsWatching => _watcher != null;

    public void Start(string path)
    {
        if (!Directory.Exists(path))
            throw new DirectoryNotFoundException($"Folder not found: {path}");
        // Restarting discards the previous folder's watcher, timer and pending files.
        Stop();
        lock (_lock)
        {
            // Created with no due time, so it stays idle until the first file arrives.
            _timer = new Timer(_ => RaiseBatch());
            _watcher = new FileSystemWatcher(path) { IncludeSubdirectories = false };
            _watcher.Created += OnFileArrived;
            _watcher.Renamed += OnFileArrived;
            _watcher.EnableRaisingEvents = true;
        }
        StatusChanged?.Invoke(this, $"Watching {path}");
    }

    public void Stop()
    {
        lock (_lock)
        {
            if (_watcher == null)
                return;
            _watcher.Dispose();
            _watcher = null;
            _timer?.Dispose();
            _timer = null;
            _pending.Clear();
        }
        StatusChanged?.Invoke(this, "Stopped");
    }

    public void Dispose() => Stop();

    private void OnFileArrived(object sender, FileSystemEventArgs e)
    {
        // Only the extension is checked here, not the file's header.
        if (!_product.HasInputExtension(e.FullPath))
            return;
        lock (_lock)
        {
            _pending.Add(e.FullPath);
            // Each arrival pushes the deadline out: files at 0 s, 1 s and 2.5 s raise one batch at
            // 4.5 s.
            _timer?.Change(QuietPeriod, Timeout.InfiniteTimeSpan);
        }
    }

    private void RaiseBatch()
    {
        List<string> batch;
        lock (_lock)
        {
            // Taken and cleared under the lock, so files arriving during the readiness wait go
            // into the next batch.
            batch = _pending.ToList();
            _pending.Clear();
        }
        batch = batch.Where(WaitUntilReadable).ToList();
        // Checked after the wait because Stop may have run meanwhile; files that vanished or
        // stayed locked are already filtered out.
        if (batch.Count == 0 || !IsWatching)
            return;
        StatusChanged?.Invoke(this, $"Detected {batch.Count} file(s)");
        FilesDetected?.Invoke(this, batch);
    }

    /// <summary>Waits until the file can be opened alone, that is, it is fully written.</summary>
    private static bool WaitUntilReadable(string path)
    {
        var deadline = DateTime.UtcNow + ReadyTimeout;
        while (File.Exists(path))
        {
            try
            {
                // FileShare.None fails while a writer still has the file open.
                using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None))
                    return true;
            }
            catch (IOException) when (DateTime.UtcNow < deadline)
            {
                // Retries every 250 ms; once the deadline passes, the next IOException falls to
                // the following catch and gives up.
                Thread.Sleep(250);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }
        // A file deleted or moved away before it could be opened is dropped.
        return false;
    }
}
