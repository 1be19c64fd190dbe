/*
 * Runs ConversionService end to end on real files in a temporary folder, with the data folder
 * redirected into it. Sources come from Wk1Writer or TempFolder.Wk1, and each test converts
 * through ConvertParallelAsync, then checks output paths and contents, conflict handling, folder
 * mirroring, naming patterns, per-file failure, progress reports, log records and cancellation.
 * The last test checks FilenamePattern.Preview on its own.
 */
using System.Text;
using WpdConverter.Core.Conversion;
using WpdConverter.Core.Models;
using WpdConverter.Core.Tests.Helpers;

namespace WpdConverter.Core.Tests;

public sealed class ConversionServiceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder, deleted in
    /// Dispose.
    /// </summary>
    private readonly TempFolder _temp = new();
    private readonly ProductProfile _product;
    private readonly ConversionService _service;

    public ConversionServiceTests()
    {
        // Redirecting DataFolder keeps anything the service writes there, including the log read
        // through GetLogFilePath, inside the temp folder.
        _product = ProductProfile.Lotus with { DataFolder = _temp.Combine("data") };
        _service = new ConversionService(_product);
    }

    public void Dispose() => _temp.Dispose();

    /// <summary>
    /// RelativePath is left empty; the mirroring test sets it by hand where it matters.
    /// </summary>
    private static WpdFileInfo Info(string path) => new()
    {
        FileName = Path.GetFileName(path),
        FullPath = path,
        Directory = Path.GetDirectoryName(path)!,
        FileSize = new FileInfo(path).Length,
        IsSelected = true
    };

    /// <summary>
    /// Defaults convert one selected file next to its source, auto-renaming on conflict, and pass
    /// the temp folder as the argument after the output directory.
    /// </summary>
    private Task<ConversionResult> Convert(string path, OutputFormat format, OutputMode mode = OutputMode.InPlaceAlongside,
        string? outputDir = null, bool preserveStructure = false, ConflictResolution conflict = ConflictResolution.AutoRename,
        string? pattern = null, bool preserveMetadata = false) =>
        _service.ConvertParallelAsync([Info(path)], format, mode, outputDir, _temp.Path, preserveStructure, conflict,
            filenamePattern: pattern, preserveMetadata: preserveMetadata);

    [Fact]
    public async Task CsvHoldsTheCellsOfTheSheet()
    {
        var source = _temp.Combine("budget.wk1");
        // Tuples are column, row, value: (1, 0, ...) lands in the second column of the first row,
        // as the expected first line shows.
        Wk1Writer.Write(source, (0, 0, "Item"), (1, 0, "Note, long"), (0, 1, "Rent"), (1, 1, (short)1200), (0, 2, "Food"), (1, 2, 350.5));

        // Only this test calls InitializeAsync and asserts it returns true; the others convert
        // without it.
        Assert.True(await _service.InitializeAsync());
        var result = await Convert(source, OutputFormat.Csv);

        var output = Assert.Single(result.SuccessfulFiles);
        Assert.Equal(_temp.Combine("budget.csv"), output.OutputPath);
        // The comma in "Note, long" forces that cell into quotes.
        Assert.Equal(["Item,\"Note, long\"", "Rent,1200", "Food,350.5"], File.ReadAllLines(output.OutputPath));
        // With one file, the run's input and output totals equal that file's sizes.
        Assert.Equal(new FileInfo(output.OutputPath).Length, result.TotalOutputSize);
        Assert.Equal(new FileInfo(source).Length, result.TotalInputSize);
    }

    [Fact]
    public async Task MarkdownIsATableWithTheFirstRowAsHeader()
    {
        var source = _temp.Combine("sheet.wk1");
        // The third row has a cell only in the first column, so its second column comes out empty.
        Wk1Writer.Write(source, (0, 0, "Name"), (1, 0, "Value"), (0, 1, "a|b"), (1, 1, 2.5), (0, 2, "last"));

        var result = await Convert(source, OutputFormat.Markdown);

        // The first row is the header with a --- separator, and the pipe inside a cell is escaped
        // with a backslash so it doesn't split the column.
        Assert.Equal(
            ["| Name | Value |", "| --- | --- |", "| a\\|b | 2.5 |", "| last |  |"],
            File.ReadAllLines(Assert.Single(result.SuccessfulFiles).OutputPath));
    }

    [Fact]
    public async Task SpreadsheetDocumentFormatsProduceFilesOfTheirKind()
    {
        // The leading bytes expected for each binary format; HTML has no entry and is checked for
        // an <html tag instead.
        var expected = new Dictionary<OutputFormat, byte[]>
        {
            [OutputFormat.Xlsx] = "PK"u8.ToArray(),
            [OutputFormat.Xls] = [0xD0, 0xCF, 0x11, 0xE0],
            [OutputFormat.Pdf] = "%PDF"u8.ToArray(),
        };
        var source = _temp.Wk1("sample.wk1");

        foreach (var format in new[] { OutputFormat.Xlsx, OutputFormat.Xls, OutputFormat.Pdf, OutputFormat.Html })
        {
            var output = Assert.Single((await Convert(source, format)).SuccessfulFiles).OutputPath;
            var bytes = File.ReadAllBytes(output);
            if (format == OutputFormat.Html)
                Assert.Contains("<html", Encoding.UTF8.GetString(bytes), StringComparison.OrdinalIgnoreCase);
            else
                Assert.Equal(expected[format], bytes.Take(expected[format].Length));
        }
        // The listing proves each output kept the source's base name and no other file was left
        // beside them; the data folder is a directory, so GetFiles leaves it out.
        Assert.Equal(["sample.html", "sample.pdf", "sample.wk1", "sample.xls", "sample.xlsx"],
            Directory.GetFiles(_temp.Path).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task DocumentOnlyFormatsFailWithoutRunningLibreOffice()
    {
        // An unsupported format gives a per-file failure naming the source format, not an
        // exception.
        var result = await Convert(_temp.Wk1("a.wk1"), OutputFormat.Docx);

        Assert.Contains("not supported for Lotus 1-2-3", Assert.Single(result.FailedFiles).Error);
    }

    [Fact]
    public async Task ReplaceDeletesTheSourceAfterWritingTheOutput()
    {
        var source = _temp.Wk1("old.wk1");

        var result = await Convert(source, OutputFormat.Csv, OutputMode.InPlaceReplace);

        Assert.Equal(1, result.SuccessCount);
        Assert.False(File.Exists(source));
        Assert.True(File.Exists(_temp.Combine("old.csv")));
    }

    [Fact]
    public async Task MirrorKeepsTheRelativeFoldersOnlyWhenAsked()
    {
        // Several segments put the file in nested folders under the temp root.
        var source = _temp.Wk1("Sales", "North", "q1.wk1");
        using var secondRoot = new TempFolder();
        // A file from a second root has its RelativePath set by hand, so mirroring uses Deep/q2
        // rather than any path under the first root.
        var other = Info(secondRoot.Wk1("Deep", "q2.wk1"));
        other.RelativePath = Path.Combine("Deep", "q2.wk1");
        var output = _temp.Combine("out");

        // The first run mirrors with structure kept; the second converts the same source flattened
        // into the output root.
        await _service.ConvertParallelAsync([Info(source), other], OutputFormat.Csv, OutputMode.MirrorStructure, output, _temp.Path, true);
        await Convert(source, OutputFormat.Csv, OutputMode.MirrorStructure, output, preserveStructure: false);

        Assert.True(File.Exists(Path.Combine(output, "Sales", "North", "q1.csv")));
        Assert.True(File.Exists(Path.Combine(output, "Deep", "q2.csv")));
        Assert.True(File.Exists(Path.Combine(output, "q1.csv")));
        // Mirror mode wrote nothing next to the source.
        Assert.False(File.Exists(_temp.Combine("Sales", "North", "q1.csv")));
    }

    [Fact]
    public async Task ExistingOutputsAreSkippedOverwrittenOrRenamed()
    {
        var source = _temp.Wk1("data.wk1");
        var existing = _temp.Combine("data.csv");
        File.WriteAllText(existing, "old");
        // data (1).csv also exists, so auto-rename must move on to data (2).csv.
        File.WriteAllText(_temp.Combine("data (1).csv"), "old");

        var skipped = await Convert(source, OutputFormat.Csv, conflict: ConflictResolution.Skip);
        Assert.Contains("exists", Assert.Single(skipped.SkippedFiles).Reason);
        Assert.Equal("old", File.ReadAllText(existing));

        var renamed = await Convert(source, OutputFormat.Csv, conflict: ConflictResolution.AutoRename);
        Assert.Equal(_temp.Combine("data (2).csv"), Assert.Single(renamed.SuccessfulFiles).OutputPath);

        await Convert(source, OutputFormat.Csv, conflict: ConflictResolution.Overwrite);
        // Overwrite replaced "old" with the sample sheet, whose first row starts Item,Amount.
        Assert.StartsWith("Item,Amount", File.ReadAllText(existing));
    }

    [Fact]
    public async Task PatternNamesTheOutputAndMetadataKeepsTheSourceTimes()
    {
        var source = _temp.Wk1("Reports", "plan.wk1");
        var stamp = new DateTime(2001, 2, 3, 4, 5, 6);
        File.SetLastWriteTime(source, stamp);

        // {folder} becomes the parent folder Reports and the invalid '?' becomes '_', giving
        // Reports-plan_csv_.
        var result = await Convert(source, OutputFormat.Csv, pattern: "{folder}-{name}_{format}?", preserveMetadata: true);

        var output = Assert.Single(result.SuccessfulFiles).OutputPath;
        Assert.Equal("Reports-plan_csv_.csv", Path.GetFileName(output));
        // With preserveMetadata the output takes the source's last-write time.
        Assert.Equal(stamp, File.GetLastWriteTime(output));
    }

    [Fact]
    public async Task ABadSourceFailsWhileTheOthersSucceedAndBothAreLogged()
    {
        var good = _temp.Wk1("good.wk1");
        var bad = _temp.Combine("bad.wk1");
        // It has a .wk1 name but is plain text, so it is accepted as input and fails only in
        // conversion.
        File.WriteAllText(bad, "this is not a spreadsheet\n");
        var reports = new List<ParallelConversionProgress>();

        // Every progress report is collected so the test can check an in-flight report and the
        // final one.
        var result = await _service.ConvertParallelAsync([Info(good), Info(bad)], OutputFormat.Csv,
            OutputMode.InPlaceAlongside, null, _temp.Path, false, progress: new SyncProgress<ParallelConversionProgress>(reports.Add));

        Assert.Equal("good.wk1", Assert.Single(result.SuccessfulFiles).SourceFile.FileName);
        var (file, error) = Assert.Single(result.FailedFiles);
        Assert.Equal("bad.wk1", file.FileName);
        Assert.False(string.IsNullOrWhiteSpace(error));
        Assert.Equal(2, result.TotalCount);

        // Some report must show a worker busy on the bad file.
        Assert.Contains(reports, r => r.ThreadStatuses.Any(s => s.State == WorkerThreadState.Working && s.CurrentFile == bad));
        var last = reports[^1];
        // The final report counts the failed file as completed: 2 of 2 at 100 percent.
        Assert.Equal((2, 2, 100), (last.CompletedCount, last.TotalFiles, last.PercentComplete));
        Assert.All(last.ThreadStatuses, s => Assert.Equal(WorkerThreadState.Done, s.State));

        var log = File.ReadAllText(ConversionService.GetLogFilePath(_product));
        // Records are separated by blank lines; ordering on the [FAILED] flag puts the success
        // first whatever order the files finished in.
        var records = log.Split(Environment.NewLine + Environment.NewLine, StringSplitOptions.RemoveEmptyEntries)
            .Select(r => r.Split(Environment.NewLine)).OrderBy(r => r[0].Contains("[FAILED]")).ToList();
        Assert.Equal(2, records.Count);
        Assert.Matches(@"^\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\] \[SUCCESS\] Format: CSV$", records[0][0]);
        // A success record lists source folder, source file, destination folder and destination
        // file after its header line.
        Assert.Equal(["Source Folder: " + _temp.Path, "Source File: good.wk1", "Dest Folder: " + _temp.Path, "Dest File: good.csv"],
            records[0][1..]);
        Assert.Contains("[FAILED] Format: CSV", records[1][0]);
        Assert.Equal("Source File: bad.wk1", records[1][2]);
        // In the failure record, index 2 holds the source file and index 5 the error line.
        Assert.StartsWith("Error: ", records[1][5]);
    }

    [Fact]
    public async Task CancellingStopsTheRunningConversion()
    {
        var source = _temp.Wk1("slow.wk1");
        using var cancellation = new CancellationTokenSource();
        // Cancellation is scheduled 200 ms after a worker reports it is working, so it lands
        // during the PDF conversion.
        var progress = new SyncProgress<ParallelConversionProgress>(p =>
        {
            if (p.ThreadStatuses.Any(s => s.State == WorkerThreadState.Working))
                cancellation.CancelAfter(200);
        });

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => _service.ConvertParallelAsync([Info(source)],
            OutputFormat.Pdf, OutputMode.InPlaceAlongside, null, _temp.Path, false, progress: progress,
            cancellationToken: cancellation.Token));
        // Cancellation leaves no PDF behind.
        Assert.False(File.Exists(_temp.Combine("slow.pdf")));
    }

    [Fact]
    public void PatternPreviewAppliesTokensAndFallsBackToTheName()
    {
        // Preview's sample source is Budget.wk1 in a Reports folder, so {name} is Budget and
        // {folder} is Reports.
        Assert.Equal($"Budget_{DateTime.Now:yyyy-MM-dd}.pdf", FilenamePattern.Preview("{name}_{date}", OutputFormat.Pdf));
        // Tokens match regardless of case, so {NAME} is replaced too.
        Assert.Equal("Reports_Budget_xlsx.xlsx", FilenamePattern.Preview("{folder}_{NAME}_{format}", OutputFormat.Xlsx));
        // The '/' and ':' each become '_'.
        Assert.Equal("a_b_.md", FilenamePattern.Preview("a/b:", OutputFormat.Markdown));
        // A blank pattern falls back to the source name.
        Assert.Equal("Budget.csv", FilenamePattern.Preview("   ", OutputFormat.Csv));
    }
}
