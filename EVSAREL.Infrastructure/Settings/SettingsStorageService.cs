/*
 * Loads and saves the app-wide settings under one storage key and each profile's settings under a
 * key built from the profile id. A missing entry loads as a new default object rather than null.
 * Saving a null settings object throws ArgumentNullException.
 */
using System;
using System.Threading.Tasks;
using EVSAREL.Core.Interfaces.Services;
using EVSAREL.Core.Interfaces.Storage;
using EVSAREL.Core.Models.Settings;

namespace EVSAREL.Infrastructure.Settings
{
    public sealed class SettingsStorageService : ISettingsService
    {
        private const string AppSettingsKey = "settings_app";

        private readonly IStorageService _storage;

        public SettingsStorageService(IStorageService storage)
        {
            _storage = storage ?? throw new ArgumentNullException(nameof(storage));
        }

        public async Task<AppSettings> LoadAppSettingsAsync()
        {
            var loaded = await _storage.LoadAsync<AppSettings>(AppSettingsKey);
            return loaded ?? new AppSettings();
        }

        public Task SaveAppSettingsAsync(AppSettings settings)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            return _storage.SaveAsync(AppSettingsKey, settings);
        }

        public async Task<ProfileSettings> LoadProfileSettingsAsync(Guid profileId)
        {
            var key = GetProfileKey(profileId);
            var loaded = await _storage.LoadAsync<ProfileSettings>(key);
            return loaded ?? new ProfileSettings();
        }

        public Task SaveProfileSettingsAsync(Guid profileId, ProfileSettings settings)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            var key = GetProfileKey(profileId);
            return _storage.SaveAsync(key, settings);
        }

        private static string GetProfileKey(Guid profileId)
        {
            // The Guid's default hyphenated form is used, so each profile gets its own key and
            // file name, such as settings_profile_ followed by 36 characters.
            return $"settings_profile_{profileId}";
        }
    }
}
