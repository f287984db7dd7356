/*
 * Loads and saves EPG source settings as indented JSON in epg_settings.json, in an EVSAREL
 * subfolder of the user's application-data folder. Load falls back to default settings on a
 * missing file, a null result or any error. Save swallows write errors, so it throws only on a
 * null argument.
 */
using System;
using System.IO;
using System.Text.Json;

namespace EVSAREL.Presentation.Services;

public static class EpgSettingsStore
{
    /// <summary>
    /// Web defaults write camelCase property names and read them case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private static string SettingsFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EVSAREL");

    private static string SettingsFile =>
        Path.Combine(SettingsFolder, "epg_settings.json");

    public sealed class EpgSettings
    {
        /// <summary>
        /// Both switches default to on when no file exists or a field is absent from it.
        /// </summary>
        public bool AutoFromPanelEnabled { get; set; } = true;
        public bool UseFromM3UHeaderEnabled { get; set; } = true;
        public string? CustomEpgUrl { get; set; }
        public DateTimeOffset? LastSavedUtc { get; set; }
    }

    public static EpgSettings Load()
    {
        try
        {
            if (!File.Exists(SettingsFile))
                return new EpgSettings();

            var json = File.ReadAllText(SettingsFile);
            return JsonSerializer.Deserialize<EpgSettings>(json, _jsonOptions) ?? new EpgSettings();
        }
        catch
        {
            return new EpgSettings();
        }
    }

    public static void Save(EpgSettings settings)
    {
        if (settings is null) throw new ArgumentNullException(nameof(settings));

        try
        {
            Directory.CreateDirectory(SettingsFolder);
            // The timestamp is set on the caller's object before writing, so it changes even when
            // the write then fails.
            settings.LastSavedUtc = DateTimeOffset.UtcNow;
            var json = JsonSerializer.Serialize(settings, _jsonOptions);
            File.WriteAllText(SettingsFile, json);
        }
        catch
        {
            // Best-effort persistence.
        }
    }
}
