namespace WpdConverter.Core.Conversion;

/// <summary>
/// Output names from a pattern of the tokens {name}, {folder}, {date} and {format}.
/// </summary>
public static class FilenamePattern
{
    private const string InvalidNameChars = "<>:\"/\\|?*";

    /// <summary>The output name without extension; a blank pattern or empty result gives {name}.</summary>
    public static string Apply(string? pattern, string sourcePath, OutputFormat format)
    {
        var name = Path.GetFileNameWithoutExtension(sourcePath);
        if (string.IsNullOrWhiteSpace(pattern))
            return name;

        var result = pattern
            .Replace("{name}", name, StringComparison.OrdinalIgnoreCase)
            .Replace("{folder}", Path.GetFileName(Path.GetDirectoryName(sourcePath)) ?? "", StringComparison.OrdinalIgnoreCase)
            .Replace("{date}", DateTime.Now.ToString("yyyy-MM-dd"), StringComparison.OrdinalIgnoreCase)
            .Replace("{format}", format.ToString().ToLowerInvariant(), StringComparison.OrdinalIgnoreCase);
        result = new string(result.Select(c => c < ' ' || InvalidNameChars.Contains(c) ? '_' : c).ToArray()).Trim();
        return result.Length == 0 ? name : result;
    }

    /// <summary>The pattern applied to a sample source, with the format's extension.</summary>
    public static string Preview(string pattern, OutputFormat format) =>
        Apply(pattern, Path.Combine("Reports", "Budget.wk1"), format) + ConversionService.GetExtension(format);
}
