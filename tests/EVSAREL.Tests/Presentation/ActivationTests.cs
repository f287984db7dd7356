/*
 * Tests device activation in three parts: a service check that fails closed when no verification
 * key resource is embedded, Ed25519-signed entitlement responses that EntitlementVerifier must
 * accept only for the right device and algorithm, and the time rules by which
 * DeviceEntitlement.AllowsPlayback grants playback. Signed responses are built here with a key
 * pair generated per run, so the verifier is handed TestPublicKey and never any key shipped with
 * the app.
 */
using System.Text;
using System.Text.Json;
using EVSAREL.Presentation.Services.Activation;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Xunit;

namespace EVSAREL.Tests;

public class ActivationTests
{
    [Fact]
    public async Task Check_without_verification_key_is_a_configuration_error_and_never_plays()
    {
        // With a key built in, CheckAsync would contact the activation server; stop before that.
        Assert.DoesNotContain("BumPlayer.ActivationPublicKey", typeof(DeviceActivationService).Assembly.GetManifestResourceNames());
        var service = new DeviceActivationService();
        // Counts Changed events so the test can tell that one check publishes its result exactly
        // once.
        var changes = 0;
        service.Changed += () => changes++;

        var result = await service.CheckAsync();

        Assert.Equal("CONFIGURATION_ERROR", result.Status);
        // Current must hold the very instance the check returned, not an equal copy.
        Assert.Same(result, service.Current);
        Assert.Equal(1, changes);
        Assert.False(result.AllowsPlayback(DateTimeOffset.UtcNow));
        // A device id is produced even when the check fails, with the NV- prefix the
        // signed-response tests also use.
        Assert.StartsWith("NV-", result.DeviceId);
    }

    // A key pair made for this test only; the app's own verification key is not involved.
    private static readonly Ed25519PrivateKeyParameters TestKey = NewKey();
    /// <summary>
    /// Raw Ed25519 public key in standard Base64, the form Verify takes as its key argument.
    /// </summary>
    private static readonly string TestPublicKey = Convert.ToBase64String(TestKey.GeneratePublicKey().GetEncoded());

    private static Ed25519PrivateKeyParameters NewKey()
    {
        var gen = new Ed25519KeyPairGenerator();
        gen.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        return (Ed25519PrivateKeyParameters)gen.GenerateKeyPair().Private;
    }

    /// <summary>
    /// Base64url without padding: trailing '=' is dropped, each '+' becomes '-' and each '/'
    /// becomes '_'; both response fields use this form.
    /// </summary>
    private static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Builds a server response whose payload is signed with TestKey; algorithm lets a case declare
    /// another scheme, and tamper alters the payload after signing.
    /// </summary>
    private static string Response(string device, string algorithm = "Ed25519", bool tamper = false)
    {
        // activated_until carries an explicit Z while offline_grace_until has no offset, so the
        // valid case can check that both end up as UTC.
        var payload = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["device_id"] = device, ["activation_code"] = "KEY-1", ["status"] = "ACTIVE",
            ["activated_until"] = "2030-01-02T03:04:05Z", ["offline_grace_until"] = "2030-01-01T00:00:00",
        }));
        var signer = new Ed25519Signer();
        signer.Init(true, TestKey);
        signer.BlockUpdate(payload, 0, payload.Length);
        var signature = signer.GenerateSignature();
        // Tampering happens after the signature is made, so the signature still covers the 2030
        // date and no longer matches the payload that is sent.
        if (tamper) payload = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(payload).Replace("2030-01-02", "2099-01-02"));
        return JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["entitlement_algorithm"] = algorithm, ["entitlement_payload"] = B64Url(payload), ["entitlement_signature"] = B64Url(signature),
        });
    }

    [Theory]
    [InlineData("valid")]
    [InlineData("tampered")]
    [InlineData("other device")]
    [InlineData("other algorithm")]
    [InlineData("not json")]
    public void Entitlement_is_accepted_only_when_signed_for_this_device(string kind)
    {
        // Each kind other than valid breaks exactly one condition: the payload bytes, the device
        // id, the declared algorithm, or the JSON itself.
        var response = kind switch
        {
            "tampered" => Response("NV-AAAA-BBBB-CCCC", tamper: true),
            "other device" => Response("NV-DDDD-EEEE-FFFF"),
            "other algorithm" => Response("NV-AAAA-BBBB-CCCC", algorithm: "RS256"),
            "not json" => "<html>",
            _ => Response("NV-AAAA-BBBB-CCCC"),
        };

        // The expected device id is passed separately from the response and must equal the
        // payload's device_id.
        var result = EntitlementVerifier.Verify(response, TestPublicKey, "NV-AAAA-BBBB-CCCC");

        // Every rejected case is reported as null rather than as an exception.
        if (kind != "valid") { Assert.Null(result); return; }
        Assert.NotNull(result);
        // The payload's activation_code surfaces as DeviceKey.
        Assert.Equal(("NV-AAAA-BBBB-CCCC", "KEY-1", "ACTIVE"), (result.DeviceId, result.DeviceKey, result.Status));
        Assert.Equal(new DateTimeOffset(2030, 1, 2, 3, 4, 5, TimeSpan.Zero), result.ActivatedUntil);
        Assert.Equal(new DateTimeOffset(2030, 1, 1, 0, 0, 0, TimeSpan.Zero), result.OfflineGraceUntil); // no offset reads as UTC
        Assert.False(result.Offline);
    }

    [Theory]
    [InlineData("TRIAL", 1, null, null, false, true)]
    [InlineData("TRIAL", -1, 10, null, false, false)]  // trial end counts, not ActivatedUntil
    [InlineData("ACTIVE", null, 1, null, false, true)]
    [InlineData("ACTIVE", 10, -1, null, false, false)] // expired
    [InlineData("ACTIVE", null, null, null, false, false)]
    [InlineData("EXPIRED", null, 10, null, false, false)]
    [InlineData("CONFIGURATION_ERROR", 10, 10, 10, false, false)]
    [InlineData("ACTIVE", null, 10, 1, true, true)]    // offline within grace
    [InlineData("ACTIVE", null, 10, -1, true, false)]  // offline grace over
    [InlineData("ACTIVE", null, 10, null, true, false)]
    public void Playback_is_allowed_only_while_entitlement_holds(string status, int? trialHours, int? activeHours, int? graceHours, bool offline, bool expected)
    {
        // A fixed instant makes each hour offset exact.
        var now = new DateTimeOffset(2026, 5, 1, 12, 0, 0, TimeSpan.Zero);
        // Turns an hour offset into a time relative to now, or null: -1 is an hour ago, 10 is ten
        // hours ahead.
        DateTimeOffset? At(int? h) => h is { } v ? now.AddHours(v) : null;
        var e = new DeviceEntitlement("NV-AAAA-BBBB-CCCC", "", status, At(trialHours), At(activeHours), At(graceHours), offline);
        // Traced: ACTIVE with ActivatedUntil now+1h plays and with now-1h does not; offline,
        // ActivatedUntil +10h still needs grace in the future, so grace +1h plays while grace -1h
        // or no grace does not.
        Assert.Equal(expected, e.AllowsPlayback(now));
    }
}
