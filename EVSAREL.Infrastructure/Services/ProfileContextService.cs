/*
 * Holds the id of the active profile in memory and raises ActiveProfileChanged whenever it
 * changes. The id is stored under the same storage key that ProfileService writes. At construction
 * it starts an unawaited startup load. That load picks the saved id, or else the first profile, or
 * else a newly created "Default" profile. The public setters also run unawaited, so callers learn
 * the result only through the event.
 */
using EVSAREL.Core.Interfaces.Services;
using EVSAREL.Core.Interfaces.Storage;
using EVSAREL.Core.Models.Profiles;
using System;

namespace EVSAREL.Infrastructure.Services
{
    public sealed class ProfileContextService : IProfileContextService
    {
        /// <summary>
        /// Same key string as ProfileService.ActiveProfileKey, so both classes read and write one
        /// stored value.
        /// </summary>
        private const string ActiveProfileKey = "active_profile";

        private readonly IStorageService _storage;
        private readonly IProfileService _profileService;

        public Guid? ActiveProfileId { get; private set; }

        public event Action<Guid?> ActiveProfileChanged;

        public ProfileContextService(IStorageService storage, IProfileService profileService)
        {
            _storage = storage ?? throw new ArgumentNullException(nameof(storage));
            _profileService = profileService ?? throw new ArgumentNullException(nameof(profileService));

            // Not awaited, so ActiveProfileId may still be null when the constructor returns.
            LoadOrCreateActiveProfile();
        }

        private async void LoadOrCreateActiveProfile()
        {
            // Try load persisted active profile
            var persistedId = await _storage.LoadAsync<Guid?>(ActiveProfileKey);
            // A profile the user selected meanwhile is kept.
            if (ActiveProfileId.HasValue)
                return;
            // The saved id is used as is. It is not checked against the profile list.
            if (persistedId.HasValue)
            {
                ActiveProfileId = persistedId.Value;
                ActiveProfileChanged?.Invoke(ActiveProfileId);
                return;
            }

            // Fallback: use the first existing profile
            var profiles = await _profileService.GetProfilesAsync();
            if (profiles.Count > 0)
            {
                var first = profiles[0];
                // This also writes the active-profile key, so the next start takes the saved-id
                // branch.
                await _profileService.SetActiveProfileAsync(first.Id);
                ActiveProfileId = first.Id;

                ActiveProfileChanged?.Invoke(ActiveProfileId);
                return;
            }

            // No profiles yet: create a default one
            var created = await _profileService.CreateProfileAsync("Default");
            await _profileService.SetActiveProfileAsync(created.Id);
            ActiveProfileId = created.Id;

            ActiveProfileChanged?.Invoke(ActiveProfileId);
        }

        /// <summary>
        /// Does nothing when the id is already active. Otherwise ProfileService updates the
        /// IsActive flags and the key, then the in-memory id changes, the key is saved again and
        /// the event fires. Callers cannot await it.
        /// </summary>
        public async void SetActiveProfile(Guid profileId)
        {
            if (ActiveProfileId == profileId)
                return;

            await _profileService.SetActiveProfileAsync(profileId);
            ActiveProfileId = profileId;

            await _storage.SaveAsync<Guid?>(ActiveProfileKey, profileId);
            ActiveProfileChanged?.Invoke(profileId);
        }

        /// <summary>
        /// Nothing is left cleared: the first stored profile is chosen, or a new "Default" one is
        /// created when none exist. If that profile is already active, SetActiveProfile returns
        /// without raising the event.
        /// </summary>
        public async void ClearActiveProfile()
        {
            var profiles = await _profileService.GetProfilesAsync();
            if (profiles.Count > 0)
            {
                SetActiveProfile(profiles[0].Id);
                return;
            }

            var created = await _profileService.CreateProfileAsync("Default");
            SetActiveProfile(created.Id);
        }
    }
}
