/*
 * Reads and writes indented JSON state files. Reading gives a new T for a missing file, an I/O or
 * permission error, malformed JSON or a JSON null, so callers get no exception for those cases.
 */
using System.Text.Json;

namespace WpdConverter.Core.Services;

/// <summary>The DataFolder's JSON files: a missing or unreadable file reads as a new T.</summary>
internal static class JsonFile
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static T Read<T>(string path) where T : new()
    {
        try
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options) ?? new T();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new T();
        }
    }

    public static void Write<T>(string path, T value)
    {
        // Creates the data folder on first write, so callers need no setup step.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(value, Options));
    }
}
