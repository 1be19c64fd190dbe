/*
 * Stores named presets as one JSON list, with names matched regardless of case. Each change
 * rereads the file, edits the list and rewrites it whole; reads return the list sorted by name in
 * the current culture.
 */
using WpdConverter.Core.Models;

namespace WpdConverter.Core.Services;

public static class PresetManager
{
    private static string PresetsPath(ProductProfile product) => Path.Combine(product.DataFolder, "presets.json");

    public static List<ConversionPreset> GetAll(ProductProfile product) =>
        JsonFile.Read<List<ConversionPreset>>(PresetsPath(product))
            .OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    public static ConversionPreset? GetByName(string name, ProductProfile product) =>
        GetAll(product).FirstOrDefault(p => SameName(p, name));

    /// <summary>Adds the preset, replacing one of the same name.</summary>
    public static void Save(ConversionPreset preset, ProductProfile product)
    {
        var presets = GetAll(product);
        // Removing first makes Save an upsert: saving "Daily" over "daily" leaves one preset,
        // named "Daily".
        presets.RemoveAll(p => SameName(p, preset.Name));
        presets.Add(preset);
        JsonFile.Write(PresetsPath(product), presets);
    }

    public static void Delete(string name, ProductProfile product)
    {
        var presets = GetAll(product);
        // The file is written only when something was removed, so deleting an unknown name leaves
        // it untouched.
        if (presets.RemoveAll(p => SameName(p, name)) > 0)
            JsonFile.Write(PresetsPath(product), presets);
    }

    /// <summary>
    /// Matching is ordinal and case-insensitive, while sorting in GetAll uses the current culture.
    /// </summary>
    private static bool SameName(ConversionPreset preset, string name) =>
        string.Equals(preset.Name, name, StringComparison.OrdinalIgnoreCase);
}
