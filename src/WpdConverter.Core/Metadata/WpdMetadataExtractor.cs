/*
 * Builds the whole CSV in memory, one row per path in the order given, and writes it at the end,
 * so a cancellation inside the loop leaves no file written. The version column comes from each
 * file's Lotus header, with Unknown when the header can't be identified.
 */
using System.Text;
using WpdConverter.Core.Models;

namespace WpdConverter.Core.Metadata;

/// <summary>Writes one CSV row per file: name, folder, size, dates and the Lotus version.</summary>
public static class WpdMetadataExtractor
{
    public static async Task ExtractToCsvAsync(IEnumerable<string> filePaths, string csvPath,
        IProgress<(int, int)>? progress, CancellationToken cancellationToken)
    {
        var paths = filePaths.ToList();
        // Rows end in a bare line feed, not CRLF.
        var csv = new StringBuilder("File Name,Folder,Size (bytes),Created,Modified,Lotus Version\n");
        for (var i = 0; i < paths.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Length throws for a path that no longer exists, which ends the whole export.
            var file = new FileInfo(paths[i]);
            var fields = new[]
            {
                file.Name,
                file.DirectoryName ?? "",
                file.Length.ToString(),
                file.CreationTime.ToString("yyyy-MM-ddTHH:mm:ss"),
                file.LastWriteTime.ToString("yyyy-MM-ddTHH:mm:ss"),
                LotusSignature.ReadVersion(file.FullName) ?? "Unknown"
            };
            csv.AppendJoin(',', fields.Select(Quote)).Append('\n');
            // Reports files done and the total, such as (3, 10) after the third file.
            progress?.Report((i + 1, paths.Count));
        }
        await File.WriteAllTextAsync(csvPath, csv.ToString(), cancellationToken);
    }

    /// <summary>
    /// A field that holds a comma, quote or line break is wrapped in quotes with inner quotes
    /// doubled, so Note, "A" becomes "Note, ""A"""; all other fields stay bare.
    /// </summary>
    private static string Quote(string field) =>
        field.IndexOfAny([',', '"', '\n', '\r']) >= 0 ? "\"" + field.Replace("\"", "\"\"") + "\"" : field;
}
