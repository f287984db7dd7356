/*
 * Loads and saves the app-wide AppSettings and the per-profile ProfileSettings, which are keyed by
 * profile id.
 */
using System;
using System.Threading.Tasks;

using EVSAREL.Core.Models.Settings;

namespace EVSAREL.Core.Interfaces.Services;

public interface ISettingsService
{
  Task<AppSettings> LoadAppSettingsAsync();
  Task SaveAppSettingsAsync(AppSettings settings);

  Task<ProfileSettings> LoadProfileSettingsAsync(Guid profileId);
  Task SaveProfileSettingsAsync(Guid profileId, ProfileSettings settings);
}
