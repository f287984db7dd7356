/*
 * Profile management: list, fetch, create, rename and delete profiles, keep the active profile id,
 * and attach or clear a profile's playlist source. GetProfileAsync and GetActiveProfileIdAsync
 * return nullable results, so callers must handle a missing profile or no active one.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using EVSAREL.Core.Models.Profiles;

namespace EVSAREL.Core.Interfaces.Services;

public interface IProfileService
{
  Task<IReadOnlyList<UserProfile>> GetProfilesAsync();
  Task<UserProfile?> GetProfileAsync(Guid profileId);

  Task<UserProfile> CreateProfileAsync(string name);
  Task DeleteProfileAsync(Guid profileId);

  Task SetActiveProfileAsync(Guid profileId);
  Task ClearActiveProfileAsync();
  Task<Guid?> GetActiveProfileIdAsync();

  Task RenameProfileAsync(Guid profileId, string newName);

  Task SetPlaylistSourceAsync(Guid profileId, ProfilePlaylistSource source);
  Task ClearPlaylistSourceAsync(Guid profileId);
}
