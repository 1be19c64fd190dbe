/*
 * Tests the service classes that store data in the profile's data folder: conversion history with
 * run-log snapshots, presets, CSV metadata export, the update check and the watch-folder service.
 * Each test instance copies the Lotus profile with its own data folder under a fresh temp folder,
 * and `Dispose` deletes it. The update test points the static manifest address at local servers
 * and restores it afterwards. The watch test waits on a task that the service's event completes.
 */
using System.Reflection;
using WpdConverter.Core.Conversion;
using WpdConverter.Core.Metadata;
using WpdConverter.Core.Models;
using WpdConverter.Core.Services;
using WpdConverter.Core.Tests.Helpers;

namespace WpdConverter.Core.Tests;

public sealed class ServicesTests : IDisposable
{
    private readonly TempFolder _temp = new();
    private readonly ProductProfile _product;

    public ServicesTests()
    {
        _product = ProductProfile.Lotus with { DataFolder = _temp.Combine("data") };
    }

    public void Dispose() => _temp.Dispose();

    [Fact]
    public async Task HistoryKeepsSessionsWithASnapshotOfTheRunLogUntilCleared()
    {
        // Clearing first means no log exists yet, so a snapshot of it returns null.
        await ConversionHistory.ClearAsync(_product);
        var logPath = ConversionService.GetLogFilePath(_product);
        Assert.Null(ConversionHistory.SnapshotLogFile(logPath, _product));
        var source = _temp.Wk1("a.wk1");
        // The sample sheet is converted with a null progress sink; the log lines below show that
        // this run is logged as failed.
        await new ConversionService(_product).ConvertParallelAsync(
            [new WpdFileInfo { FileName = "a.wk1", FullPath = source, Directory = _temp.Path }],
            OutputFormat.Docx, OutputMode.InPlaceAlongside, null, _temp.Path, false);

        // A snapshot copies the run log and leaves the original empty, as the check that follows
        // expects.
        var snapshot = ConversionHistory.SnapshotLogFile(logPath, _product);
        await ConversionHistory.SaveSessionAsync(new ConversionSession { Date = DateTime.Now, Formats = ["DOCX"], FailedCount = 1, LogFilePath = snapshot }, _product);
        await ConversionHistory.SaveSessionAsync(new ConversionSession { Formats = ["PDF"], SuccessCount = 3 }, _product);

        Assert.Equal("", File.ReadAllText(logPath));
        var lines = File.ReadAllLines(snapshot!);
        Assert.Contains("[FAILED] Format: DOCX", lines[0]);
        Assert.Equal("Source File: a.wk1", lines[2]);
        Assert.StartsWith("Error: ", lines[5]);
        var sessions = await ConversionHistory.LoadSessionsAsync(_product);
        // Loading returns both sessions, with the failed one, which holds the snapshot path,
        // first.
        Assert.Equal([1, 0], sessions.Select(s => s.FailedCount));
        Assert.Equal(snapshot, sessions[0].LogFilePath);

        await ConversionHistory.ClearAsync(_product);
        Assert.Empty(await ConversionHistory.LoadSessionsAsync(_product));
        // Clearing the history also deletes the log snapshots that the sessions point to.
        Assert.False(File.Exists(snapshot));
    }

    [Fact]
    public async Task UnreadableStoresReadAsEmpty()
    {
        Directory.CreateDirectory(_product.DataFolder);
        // Broken JSON in either store file makes loading return an empty list instead of throwing.
        File.WriteAllText(Path.Combine(_product.DataFolder, "history.json"), "{ not json");
        File.WriteAllText(Path.Combine(_product.DataFolder, "presets.json"), "[{\"Name\": ");

        Assert.Empty(await ConversionHistory.LoadSessionsAsync(_product));
        Assert.Empty(PresetManager.GetAll(_product));
    }

    [Fact]
    public void PresetsAreSavedReplacedSortedAndDeleted()
    {
        PresetManager.Save(new ConversionPreset { Name = "Web", Formats = ["Html"] }, _product);
        PresetManager.Save(new ConversionPreset { Name = "Archive", Formats = ["Pdf"], OutputMode = "MirrorStructure" }, _product);
        // Saving under a name that already exists replaces that preset, and `GetAll` returns
        // presets in name order.
        PresetManager.Save(new ConversionPreset { Name = "Web", Formats = ["Html", "Markdown"], PreserveMetadata = true }, _product);

        Assert.Equal(["Archive", "Web"], PresetManager.GetAll(_product).Select(p => p.Name));
        var web = PresetManager.GetByName("Web", _product)!;
        Assert.Equal(["Html", "Markdown"], web.Formats);
        Assert.True(web.PreserveMetadata);
        Assert.Equal("MirrorStructure", PresetManager.GetByName("Archive", _product)!.OutputMode);

        PresetManager.Delete("Web", _product);
        Assert.Null(PresetManager.GetByName("Web", _product));
        Assert.Single(PresetManager.GetAll(_product));
    }

    [Fact]
    public async Task MetadataCsvHasARowPerFileWithTheLotusVersion()
    {
        // The comma in this name forces the CSV writer to quote the field.
        var first = _temp.Wk1("plan, 2024.wk1");
        var second = _temp.Wk1("b.wk1");
        var text = _temp.Combine("notes.txt");
        File.WriteAllText(text, "plain text here");
        var csvPath = _temp.Combine("meta.csv");
        var reports = new List<(int, int)>();

        await WpdMetadataExtractor.ExtractToCsvAsync([first, second, text], csvPath, new SyncProgress<(int, int)>(reports.Add), CancellationToken.None);

        var lines = File.ReadAllLines(csvPath);
        Assert.Equal("File Name,Folder,Size (bytes),Created,Modified,Lotus Version", lines[0]);
        // Each row holds the name, folder, size, created and modified times, and the Lotus
        // version.
        Assert.StartsWith($"\"plan, 2024.wk1\",{_temp.Path},{new FileInfo(first).Length},", lines[1]);
        Assert.EndsWith(",WK1", lines[1]);
        // Times are written to the second, with no fraction and no offset.
        Assert.Matches(@",\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d,\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d,WK1$", lines[2]);
        // A file that is not a Lotus sheet is still listed, with the version "Unknown".
        Assert.EndsWith(",Unknown", lines[3]);
        // Progress sends (files done, total) once after each file.
        Assert.Equal([(1, 3), (2, 3), (3, 3)], reports);
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        // An already cancelled token makes the export throw instead of returning.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            WpdMetadataExtractor.ExtractToCsvAsync([first], csvPath, null, cancelled.Token));
    }

    [Fact]
    public async Task UpdateCheckComparesTheManifestWithTheRunningVersion()
    {
        var running = Assembly.GetEntryAssembly()!.GetName().Version!;
        using var newer = new LoopbackServer(200, """{"version": "999.1.0", "downloadUrl": "https://example.invalid/setup.exe"}""");
        // `$$` lets the JSON braces stand as they are, and `{{...}}` inserts the running version
        // in three parts, so the two versions compare equal.
        using var same = new LoopbackServer(200, $$"""{"version": "{{running.ToString(3)}}", "downloadUrl": "x"}""");
        // `ManifestUrl` is static, so it is restored in `finally` to keep other tests off the
        // local servers.
        var original = UpdateChecker.ManifestUrl;
        try
        {
            UpdateChecker.ManifestUrl = newer.Url;
            var available = await UpdateChecker.CheckForUpdateAsync();
            UpdateChecker.ManifestUrl = same.Url;
            var current = await UpdateChecker.CheckForUpdateAsync();
            UpdateChecker.ManifestUrl = $"http://127.0.0.1:{LoopbackServer.FreePort()}/";
            // With no server listening, the check throws `HttpRequestException` rather than
            // reporting no update.
            await Assert.ThrowsAsync<HttpRequestException>(UpdateChecker.CheckForUpdateAsync);

            Assert.Equal(new UpdateInfo(true, "999.1.0", running.ToString(3), "https://example.invalid/setup.exe"), available);
            Assert.False(current.IsUpdateAvailable);
        }
        finally
        {
            UpdateChecker.ManifestUrl = original;
        }
    }

    [Fact]
    public async Task WatchServiceRaisesNewLotusFilesAndIgnoresOthers()
    {
        var watched = Directory.CreateDirectory(_temp.Combine("inbox")).FullName;
        // Continuations run asynchronously, so the awaiting test does not resume on the watcher's
        // event thread.
        var detected = new TaskCompletionSource<List<string>>(TaskCreationOptions.RunContinuationsAsynchronously);
        var statuses = new List<string>();
        using var service = new WatchFolderService(_product);
        service.FilesDetected += (_, files) => detected.TrySetResult(files);
        service.StatusChanged += (_, status) => statuses.Add(status);
        Assert.Throws<DirectoryNotFoundException>(() => service.Start(_temp.Combine("missing")));

        service.Start(watched);
        File.WriteAllText(Path.Combine(watched, "notes.txt"), "ignored");
        // The sheet is written outside the folder and then copied in, next to a text file that
        // must not be reported.
        File.Copy(_temp.Wk1("new.wk1"), Path.Combine(watched, "new.wk1"));

        // The wait is capped at 20 seconds so a missed file-system event fails the test instead of
        // hanging it.
        var files = await detected.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Equal([Path.Combine(watched, "new.wk1")], files);
        service.Stop();
        Assert.False(service.IsWatching);
        // The status messages arrive in start, detect, stop order.
        Assert.Equal([$"Watching {watched}", "Detected 1 file(s)", "Stopped"], statuses);
    }
}
