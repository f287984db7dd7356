/*
 * Tracks the active profile id, null when none, and raises ActiveProfileChanged with the new
 * value.
 */
using System;

namespace EVSAREL.Core.Interfaces.Services;

public interface IProfileContextService
{
  Guid? ActiveProfileId { get; }
  event Action<Guid?>? ActiveProfileChanged;

  void SetActiveProfile(Guid profileId);
  void ClearActiveProfile();
}
