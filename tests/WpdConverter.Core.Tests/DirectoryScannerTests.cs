/*
 * Tests for scanning a folder tree for Lotus sheets: each test builds files in a fresh temp
 * folder, scans it, and checks the folder tree that comes back. The scanner is called with the
 * folder, a subfolder flag, an optional progress sink, a token and a content-detection flag.
 * Results are checked for success, totals, file order, selection, folder pruning and error text.
 * The last test then reads the selection back through `GetSelectedFiles`.
 */
using WpdConverter.Core.Conversion;
using WpdConverter.Core.Models;
using WpdConverter.Core.Tests.Helpers;

namespace WpdConverter.Core.Tests;

public class DirectoryScannerTests
{
    /// <summary>
    /// One scanner built for the Lotus profile; xUnit makes a new test class instance per test, so
    /// scans share no state.
    /// </summary>
    private readonly DirectoryScanner _scanner = new(ProductProfile.Lotus);

    [Fact]
    public async Task ScanFindsLotusFilesSortedAndSelected()
    {
        using var temp = new TempFolder();
        // Both files hold the same sample sheet; only their names differ, and "A.WK3" shows an
        // upper-case extension is still matched by name.
        temp.Wk1("b.wk1");
        temp.Wk1("A.WK3");
        File.WriteAllText(temp.Combine("notes.txt"), "not a sheet");
        var messages = new List<string>();

        // `SyncProgress` adds messages on the scanning thread, so the list is complete as soon as
        // the await returns.
        var result = await _scanner.ScanAsync(temp.Path, false, new SyncProgress<string>(messages.Add), CancellationToken.None, false);

        Assert.True(result.Success);
        Assert.Equal(2, result.TotalFiles);
        // "A.WK3" sorts before "b.wk1", and "notes.txt" is left out, so `TotalFiles` counts only
        // the two sheets.
        Assert.Equal(["A.WK3", "b.wk1"], result.RootFolder!.Files.Select(f => f.FileName));
        Assert.All(result.RootFolder.Files, f => Assert.True(f.IsSelected));
        Assert.Equal("", result.RootFolder.RelativePath);
        Assert.True(result.RootFolder.IsExpanded);
        Assert.NotEmpty(messages);
    }

    [Fact]
    public async Task SubfoldersAreScannedOnlyWhenAskedAndEmptyOnesAreDropped()
    {
        using var temp = new TempFolder();
        temp.Wk1("top.wk1");
        temp.Wk1("Reports", "2024", "q1.wk4");
        // "Empty" holds only a subfolder with a text file, so it has no sheets at any depth and
        // the deep scan must leave it out.
        Directory.CreateDirectory(temp.Combine("Empty", "Deeper"));
        File.WriteAllText(temp.Combine("Empty", "Deeper", "readme.txt"), "");

        var flat = await _scanner.ScanAsync(temp.Path, false, null, CancellationToken.None, false);
        var deep = await _scanner.ScanAsync(temp.Path, true, null, CancellationToken.None, false);

        Assert.Equal(1, flat.TotalFiles);
        Assert.Empty(flat.RootFolder!.SubFolders);
        Assert.Equal(2, deep.TotalFiles);
        // Only "Reports" survives under the root, and its "2024" child carries the file, whose
        // relative path is measured from the scanned root.
        var reports = Assert.Single(deep.RootFolder!.SubFolders);
        Assert.Equal("Reports", reports.FolderName);
        var file = Assert.Single(Assert.Single(reports.SubFolders).Files);
        Assert.Equal(Path.Combine("Reports", "2024", "q1.wk4"), file.RelativePath);
    }

    [Fact]
    public async Task DetectByContentFindsLotusFilesWithOtherExtensions()
    {
        using var temp = new TempFolder();
        temp.Wk1("budget.dat");
        // The sample writer starts a file with the bytes 00 00 02 00 06 04; "short.dat" has only
        // three bytes, and "other.dat" matches the first four but not the next two, so content
        // detection must reject both.
        File.WriteAllBytes(temp.Combine("short.dat"), [0, 0, 2]);
        File.WriteAllBytes(temp.Combine("other.dat"), [0, 0, 2, 0, 0x99, 0x99, 0, 0]);

        var byName = await _scanner.ScanAsync(temp.Path, false, null, CancellationToken.None, false);
        var byContent = await _scanner.ScanAsync(temp.Path, false, null, CancellationToken.None, true);

        // With detection off, a ".dat" name never matches, even for a real sheet.
        Assert.Equal(0, byName.TotalFiles);
        Assert.Equal("budget.dat", Assert.Single(byContent.RootFolder!.Files).FileName);
    }

    [Fact]
    public async Task MissingFolderAndCancellationFail()
    {
        using var temp = new TempFolder();
        temp.Wk1("a.wk1");
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();

        // A missing folder and an already cancelled token both come back as failed results with
        // error text rather than as exceptions.
        var missing = await _scanner.ScanAsync(temp.Combine("nope"), true, null, CancellationToken.None, false);
        var stopped = await _scanner.ScanAsync(temp.Path, true, null, cancelled.Token, false);

        Assert.False(missing.Success);
        Assert.Contains("not found", missing.Error);
        Assert.False(stopped.Success);
        Assert.Equal("Scan cancelled.", stopped.Error);
    }

    [Fact]
    public async Task GetSelectedFilesSkipsUnselectedAndListsOwnFilesFirst()
    {
        using var temp = new TempFolder();
        temp.Wk1("Sub", "c.wk1");
        temp.Wk1("a.wk1");
        temp.Wk1("b.wk1");
        var root = (await _scanner.ScanAsync(temp.Path, true, null, CancellationToken.None, false)).RootFolder!;
        // After sorting, `Files[0]` is "a.wk1"; deselecting it leaves "b.wk1" in the root and
        // "c.wk1" in "Sub".
        root.Files[0].IsSelected = false;

        var selected = _scanner.GetSelectedFiles(root);

        // The root's own files come before those of its subfolders, and `SelectedFileCount` counts
        // selections in subfolders as well.
        Assert.Equal(["b.wk1", "c.wk1"], selected.Select(f => f.FileName));
        Assert.Equal(2, root.SelectedFileCount);
    }
}
