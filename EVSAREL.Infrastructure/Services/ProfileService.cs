/*
 * Keeps every user profile as one list under the storage key "profiles", and the active profile's
 * id under "active_profile". Each call loads the whole list, changes a copy and saves the whole
 * list back. Active state is held twice, as the IsActive flag on each profile and as the stored
 * id. The methods that change it write both.
 */
using EVSAREL.Core.Interfaces.Services;
using EVSAREL.Core.Interfaces.Storage;
using EVSAREL.Core.Models.Profiles;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace EVSAREL.Infrastructure.Services
{
    public sealed class ProfileService : IProfileService
    {
        private const string ProfilesKey = "profiles";
        private const string ActiveProfileKey = "active_profile";

        private readonly IStorageService _storage;

        public ProfileService(IStorageService storage)
        {
            _storage = storage ?? throw new ArgumentNullException(nameof(storage));
        }

        public async Task<IReadOnlyList<UserProfile>> GetProfilesAsync()
        {
            // A missing key gives an empty list, never null.
            return await _storage.LoadAsync<List<UserProfile>>(ProfilesKey)
                   ?? new List<UserProfile>();
        }

        public async Task<UserProfile> GetProfileAsync(Guid profileId)
        {
            var profiles = await GetProfilesAsync();
            // Returns null when no profile has that id.
            return profiles.FirstOrDefault(p => p.Id == profileId);
        }

        public async Task<UserProfile> CreateProfileAsync(string name)
        {
            // Copied with ToList because GetProfilesAsync hands back a read-only list.
            var profiles = (await GetProfilesAsync()).ToList();

            // The name is not checked, so duplicate or null names are stored as given. New
            // profiles start inactive and with no playlist source.
            var profile = new UserProfile
            {
                Id = Guid.NewGuid(),
                Name = name,
                IsActive = false,
                CreatedAt = DateTime.UtcNow,
                PlaylistSource = null
            };

            profiles.Add(profile);
            await _storage.SaveAsync(ProfilesKey, profiles);

            return profile;
        }

        /// <summary>
        /// Throws InvalidOperationException for an unknown id. A null name is stored as an empty
        /// string.
        /// </summary>
        public async Task RenameProfileAsync(Guid profileId, string newName)
        {
            var profiles = (await GetProfilesAsync()).ToList();
            var profile = profiles.FirstOrDefault(x => x.Id == profileId)
                          ?? throw new InvalidOperationException("Profile not found.");

            profile.Name = newName ?? string.Empty;
            await _storage.SaveAsync(ProfilesKey, profiles);
        }

        /// <summary>
        /// A null source is rejected. ClearPlaylistSourceAsync is the way to remove one.
        /// </summary>
        public async Task SetPlaylistSourceAsync(Guid profileId, ProfilePlaylistSource source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));

            var profiles = (await GetProfilesAsync()).ToList();
            var profile = profiles.FirstOrDefault(x => x.Id == profileId)
                          ?? throw new InvalidOperationException("Profile not found.");

            profile.PlaylistSource = source;
            await _storage.SaveAsync(ProfilesKey, profiles);
        }

        public async Task ClearPlaylistSourceAsync(Guid profileId)
        {
            var profiles = (await GetProfilesAsync()).ToList();
            var profile = profiles.FirstOrDefault(x => x.Id == profileId)
                          ?? throw new InvalidOperationException("Profile not found.");

            profile.PlaylistSource = null;
            await _storage.SaveAsync(ProfilesKey, profiles);
        }

        /// <summary>
        /// An unknown id saves the list unchanged. If the deleted profile was active, the first
        /// remaining one takes over. For example, deleting active A from [A, B, C] makes B active.
        /// Deleting the last profile stores a null active id.
        /// </summary>
        public async Task DeleteProfileAsync(Guid profileId)
        {
            var profilesLoaded = await GetProfilesAsync();
            var profiles = profilesLoaded.Where(p => p.Id != profileId).ToList();

            var currentActive = await GetActiveProfileIdAsync();
            if (currentActive == profileId)
            {
                Guid? newActive = profiles.Count > 0 ? profiles[0].Id : (Guid?)null;
                foreach (var p in profiles) p.IsActive = newActive.HasValue && p.Id == newActive.Value;

                await _storage.SaveAsync(ProfilesKey, profiles);
                await _storage.SaveAsync(ActiveProfileKey, newActive);
            }
            else
            {
                await _storage.SaveAsync(ProfilesKey, profiles);
            }
        }

        /// <summary>
        /// An id that is not in the list clears every IsActive flag but is still saved as the
        /// active id.
        /// </summary>
        public async Task SetActiveProfileAsync(Guid profileId)
        {
            var profiles = (await GetProfilesAsync()).ToList();

            foreach (var p in profiles)
                p.IsActive = (p.Id == profileId);

            await _storage.SaveAsync(ProfilesKey, profiles);
            await _storage.SaveAsync<Guid?>(ActiveProfileKey, profileId);
        }

        /// <summary>
        /// Both the flags and the stored id are cleared, so GetActiveProfileIdAsync then returns
        /// null.
        /// </summary>
        public async Task ClearActiveProfileAsync()
        {
            var profiles = (await GetProfilesAsync()).ToList();

            foreach (var p in profiles)
                p.IsActive = false;

            await _storage.SaveAsync(ProfilesKey, profiles);
            await _storage.SaveAsync(ActiveProfileKey, (Guid?)null);
        }

        public async Task<Guid?> GetActiveProfileIdAsync()
        {
            return await _storage.LoadAsync<Guid?>(ActiveProfileKey);
        }
    }
}
