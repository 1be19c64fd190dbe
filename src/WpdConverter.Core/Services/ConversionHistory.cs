/*
 * Keeps a JSON list of run summaries and per-run copies of the conversion log under the product's
 * data folder. Load, save and clear are serialized by one static async semaphore shared across
 * every product, so an append's read-modify-write cannot interleave with another; the JSON file
 * work runs on the thread pool. Snapshotting the log takes ConversionService.LogLock instead of
 * the semaphore.
 */
using WpdConverter.Core.Conversion;
using WpdConverter.Core.Models;

namespace WpdConverter.Core.Services;

public class ConversionSession
{
    public DateTime Date { get; set; }
    public List<string> Formats { get; set; } = new();
    public int TotalFiles { get; set; }
    public int SuccessCount { get; set; }
    public int FailedCount { get; set; }
    public int SkippedCount { get; set; }
    public double ElapsedSeconds { get; set; }
    public long TotalInputBytes { get; set; }
    public long TotalOutputBytes { get; set; }
    public string? LogFilePath { get; set; }
}

/// <summary>The sessions of every run, and a copy of each run's conversion log.</summary>
public static class ConversionHistory
{
    /// <summary>
    /// A SemaphoreSlim rather than lock, because the guarded sections await.
    /// </summary>
    private static readonly SemaphoreSlim Lock = new(1, 1);

    private static string HistoryPath(ProductProfile product) => Path.Combine(product.DataFolder, "history.json");

    private static string SessionLogFolder(ProductProfile product) => Path.Combine(product.DataFolder, "SessionLogs");

    public static async Task<List<ConversionSession>> LoadSessionsAsync(ProductProfile product)
    {
        await Lock.WaitAsync();
        try
        {
            // A missing or corrupt history reads as an empty list.
            return await Task.Run(() => JsonFile.Read<List<ConversionSession>>(HistoryPath(product)));
        }
        finally
        {
            Lock.Release();
        }
    }

    public static async Task SaveSessionAsync(ConversionSession session, ProductProfile product)
    {
        await Lock.WaitAsync();
        try
        {
            await Task.Run(() =>
            {
                // Appends by reading the whole list and writing it back, so each save rewrites
                // every earlier session.
                var sessions = JsonFile.Read<List<ConversionSession>>(HistoryPath(product));
                sessions.Add(session);
                JsonFile.Write(HistoryPath(product), sessions);
            });
        }
        finally
        {
            Lock.Release();
        }
    }

    /// <summary>Removes the sessions and their saved logs.</summary>
    public static async Task ClearAsync(ProductProfile product)
    {
        await Lock.WaitAsync();
        try
        {
            // Each part is removed only if present, so clearing twice does not throw.
            if (File.Exists(HistoryPath(product)))
                File.Delete(HistoryPath(product));
            if (Directory.Exists(SessionLogFolder(product)))
                Directory.Delete(SessionLogFolder(product), recursive: true);
        }
        finally
        {
            Lock.Release();
        }
    }

    /// <summary>
    /// Copies the live conversion log into a session log of its own and empties the live log, so
    /// the next run starts clean. Null when there is no log or it is empty.
    /// </summary>
    public static string? SnapshotLogFile(string logFilePath, ProductProfile product)
    {
        lock (ConversionService.LogLock)
        {
            // A missing or empty log yields null, so a run that logged nothing gets no session
            // log.
            if (!File.Exists(logFilePath) || new FileInfo(logFilePath).Length == 0)
                return null;
            Directory.CreateDirectory(SessionLogFolder(product));
            // The GUID keeps two snapshots in the same second from sharing a name, which File.Copy
            // without overwrite would reject.
            var copy = Path.Combine(SessionLogFolder(product), $"session_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid():N}.log");
            File.Copy(logFilePath, copy);
            // The live log is emptied rather than deleted, so its path stays in place for the next
            // run.
            File.WriteAllText(logFilePath, "");
            return copy;
        }
    }
}
