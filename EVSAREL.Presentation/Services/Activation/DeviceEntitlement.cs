/*
 * Holds a device's entitlement state and decides whether playback is allowed at a given moment.
 * ValidUntil takes the trial expiry for TRIAL and the activation end otherwise.
 */
using System.Security.Cryptography;

namespace EVSAREL.Presentation.Services.Activation;

public sealed record DeviceEntitlement(
    string DeviceId,
    string DeviceKey,
    string Status,
    DateTimeOffset? TrialExpiresAt,
    DateTimeOffset? ActivatedUntil,
    DateTimeOffset? OfflineGraceUntil,
    bool Offline = false,
    string? Message = null)
{
    public DateTimeOffset? ValidUntil =>
        Status == "TRIAL"
            ? TrialExpiresAt
            : ActivatedUntil;

    public bool AllowsPlayback(DateTimeOffset now)
    {
        if (Status is
            "TRIAL" or
            "ACTIVE" &&
            ValidUntil is { } until &&
            now < until)
        {
            // && binds tighter than ||, so an online entitlement skips the grace check.
            return !Offline ||
                   OfflineGraceUntil is { } grace &&
                   now < grace;
        }
        return false;
    }
}
