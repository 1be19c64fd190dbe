namespace WpdConverter.Core.Conversion;

public enum OutputFormat
{
    Docx,
    Pdf,
    Rtf,
    Txt,
    Odt,
    Html,
    Markdown,
    Xlsx,
    Csv,
    Xls
}

public enum OutputMode
{
    InPlaceAlongside,
    InPlaceReplace,
    MirrorStructure
}

public enum ConflictResolution
{
    Overwrite,
    AutoRename,
    Skip
}

public enum WorkerThreadState
{
    Idle,
    Working,
    Done
}

public record ThreadStatus(WorkerThreadState State = WorkerThreadState.Idle, string? CurrentFile = null);

public class ParallelConversionProgress
{
    public int CompletedCount { get; set; }
    public int TotalFiles { get; set; }
    public int PercentComplete { get; set; }
    public ThreadStatus[] ThreadStatuses { get; set; } = [];
}

public record ConversionFileResult(WpdFileInfo SourceFile, string OutputPath, long OutputSize);

public class ConversionResult
{
    public List<ConversionFileResult> SuccessfulFiles { get; } = new();
    public List<(WpdFileInfo File, string Error)> FailedFiles { get; } = new();
    public List<(WpdFileInfo File, string Reason)> SkippedFiles { get; } = new();
    public string? Error { get; set; }

    public int SuccessCount => SuccessfulFiles.Count;
    public int FailureCount => FailedFiles.Count;
    public int SkippedCount => SkippedFiles.Count;
    public int TotalCount => SuccessCount + FailureCount + SkippedCount;
    public long TotalInputSize => SuccessfulFiles.Sum(f => f.SourceFile.FileSize);
    public long TotalOutputSize => SuccessfulFiles.Sum(f => f.OutputSize);
}
