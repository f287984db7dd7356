/*
 * Keeps one process-wide list of favourite live channels. The list is read from
 * favorites_live.json in the EVSAREL application-data folder when the instance is first built, and
 * rewritten after changes. Entries are matched by Key, ignoring case. AddOrUpdate and Remove
 * change the observable Live list and save, and any add, remove or clear made directly on Live
 * also saves through its CollectionChanged handler. Reads and writes are best effort, with errors
 * swallowed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace EVSAREL.Presentation.Services;

public sealed class FavoritesStore
{
    public static FavoritesStore Instance { get; } = new();

    public sealed class FavoriteLiveItem
    {
        public string Name { get; set; } = "";
        public string Key { get; set; } = "";
        public string Url { get; set; } = "";
        public string? LogoUrl { get; set; }
    }

    public ObservableCollection<FavoriteLiveItem> Live { get; } = new();

    private FavoritesStore()
    {
        // Load runs before the handler is attached, so filling the list from disk does not write
        // the file back.
        Load();

        // Editing an item's properties raises no collection change, which is why AddOrUpdate saves
        // explicitly after updating an entry.
        Live.CollectionChanged += (_, __) => SaveSafe();
    }

    public bool IsFavorite(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return false;

        return Live.Any(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
    }

    public void AddOrUpdate(string name, string key, string url, string? logoUrl)
    {
        if (string.IsNullOrWhiteSpace(key))
            return;

        var existing = Live.FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            // A blank name or url keeps the stored value, but LogoUrl is always overwritten, so
            // passing null clears the logo.
            existing.Name = string.IsNullOrWhiteSpace(name) ? existing.Name : name;
            existing.Url = string.IsNullOrWhiteSpace(url) ? existing.Url : url;
            existing.LogoUrl = logoUrl;
            SaveSafe();
            return;
        }

        // A new entry gets "(no name)" for a blank name and an empty string for a null url.
        Live.Add(new FavoriteLiveItem
        {
            Name = string.IsNullOrWhiteSpace(name) ? "(no name)" : name,
            Key = key,
            Url = url ?? "",
            LogoUrl = logoUrl
        });

        SaveSafe();
    }

    public void Remove(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return;

        var existing = Live.FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            Live.Remove(existing);
            SaveSafe();
        }
    }

    private static string StorageFilePath
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EVSAREL");
            // The folder is created on every read of the path, so the first save on a new machine
            // succeeds.
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "favorites_live.json");
        }
    }

    private void Load()
    {
        try
        {
            var path = StorageFilePath;
            if (!File.Exists(path))
                return;

            var json = File.ReadAllText(path);
            if (string.IsNullOrWhiteSpace(json))
                return;

            // Default serializer options expect PascalCase names matched exactly, unlike the
            // camelCase web defaults in EpgSettingsStore.
            var items = JsonSerializer.Deserialize<FavoriteLiveItem[]>(json);
            // An empty or null array leaves Live untouched; the list is cleared only when there
            // are items to load.
            if (items is null || items.Length == 0)
                return;

            Live.Clear();

            foreach (var it in items)
            {
                // Entries without a key are dropped, the same rule SaveSafe applies when writing.
                if (it is null || string.IsNullOrWhiteSpace(it.Key))
                    continue;

                Live.Add(new FavoriteLiveItem
                {
                    Name = it.Name ?? "(no name)",
                    Key = it.Key ?? "",
                    Url = it.Url ?? "",
                    LogoUrl = it.LogoUrl
                });
            }
        }
        catch
        {
            // Best-effort persistence.
        }
    }

    private void SaveSafe()
    {
        try
        {
            var path = StorageFilePath;

            // The copy keeps keyed entries only and replaces null fields with the same defaults
            // Load uses.
            var snapshot = Live
                .Where(x => !string.IsNullOrWhiteSpace(x.Key))
                .Select(x => new FavoriteLiveItem
                {
                    Name = x.Name ?? "(no name)",
                    Key = x.Key ?? "",
                    Url = x.Url ?? "",
                    LogoUrl = x.LogoUrl
                })
                .ToArray();

            var json = JsonSerializer.Serialize(snapshot, new JsonSerializerOptions
            {
                WriteIndented = true
            });

            File.WriteAllText(path, json);
        }
        catch
        {
            // Best-effort persistence.
        }
    }
}
