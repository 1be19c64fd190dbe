using System.Configuration;

namespace LotusConverter.App.Views;

/// <summary>The user's saved choices, as a Settings.settings designer would generate them.</summary>
internal sealed class Settings : ApplicationSettingsBase
{
    public static Settings Default { get; } = (Settings)Synchronized(new Settings());

    [UserScopedSetting, DefaultSettingValue("")]
    public string LastOutputDirectory { get => (string)this[nameof(LastOutputDirectory)]; set => this[nameof(LastOutputDirectory)] = value; }

    [UserScopedSetting, DefaultSettingValue("")]
    public string LastOutputFormats { get => (string)this[nameof(LastOutputFormats)]; set => this[nameof(LastOutputFormats)] = value; }

    [UserScopedSetting, DefaultSettingValue("")]
    public string LastOutputMode { get => (string)this[nameof(LastOutputMode)]; set => this[nameof(LastOutputMode)] = value; }

    [UserScopedSetting, DefaultSettingValue("")]
    public string LastConflictResolution { get => (string)this[nameof(LastConflictResolution)]; set => this[nameof(LastConflictResolution)] = value; }

    [UserScopedSetting, DefaultSettingValue("")]
    public string LastSourceDirectory { get => (string)this[nameof(LastSourceDirectory)]; set => this[nameof(LastSourceDirectory)] = value; }

    [UserScopedSetting, DefaultSettingValue("")]
    public string LastPresetName { get => (string)this[nameof(LastPresetName)]; set => this[nameof(LastPresetName)] = value; }

    [UserScopedSetting, DefaultSettingValue("")]
    public string LastQuickOutputDir { get => (string)this[nameof(LastQuickOutputDir)]; set => this[nameof(LastQuickOutputDir)] = value; }

    [UserScopedSetting, DefaultSettingValue("")]
    public string WatchFolderPath { get => (string)this[nameof(WatchFolderPath)]; set => this[nameof(WatchFolderPath)] = value; }

    [UserScopedSetting, DefaultSettingValue("")]
    public string WatchFolderOutputDir { get => (string)this[nameof(WatchFolderOutputDir)]; set => this[nameof(WatchFolderOutputDir)] = value; }

    [UserScopedSetting, DefaultSettingValue("{name}")]
    public string FilenamePattern { get => (string)this[nameof(FilenamePattern)]; set => this[nameof(FilenamePattern)] = value; }

    [UserScopedSetting, DefaultSettingValue("False")]
    public bool KeepFolderStructure { get => (bool)this[nameof(KeepFolderStructure)]; set => this[nameof(KeepFolderStructure)] = value; }

    [UserScopedSetting, DefaultSettingValue("True")]
    public bool IncludeSubfolders { get => (bool)this[nameof(IncludeSubfolders)]; set => this[nameof(IncludeSubfolders)] = value; }

    [UserScopedSetting, DefaultSettingValue("False")]
    public bool DetectWpdByContent { get => (bool)this[nameof(DetectWpdByContent)]; set => this[nameof(DetectWpdByContent)] = value; }

    [UserScopedSetting, DefaultSettingValue("False")]
    public bool PreserveMetadata { get => (bool)this[nameof(PreserveMetadata)]; set => this[nameof(PreserveMetadata)] = value; }

    [UserScopedSetting, DefaultSettingValue("False")]
    public bool ExtractMetadata { get => (bool)this[nameof(ExtractMetadata)]; set => this[nameof(ExtractMetadata)] = value; }

    [UserScopedSetting, DefaultSettingValue("False")]
    public bool MetadataOnly { get => (bool)this[nameof(MetadataOnly)]; set => this[nameof(MetadataOnly)] = value; }

    [UserScopedSetting, DefaultSettingValue("True")]
    public bool CheckForUpdates { get => (bool)this[nameof(CheckForUpdates)]; set => this[nameof(CheckForUpdates)] = value; }

    [UserScopedSetting, DefaultSettingValue("False")]
    public bool DarkMode { get => (bool)this[nameof(DarkMode)]; set => this[nameof(DarkMode)] = value; }

    [UserScopedSetting, DefaultSettingValue("False")]
    public bool WatchFolderEnabled { get => (bool)this[nameof(WatchFolderEnabled)]; set => this[nameof(WatchFolderEnabled)] = value; }
}
