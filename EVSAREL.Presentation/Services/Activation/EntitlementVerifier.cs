/*
 * Checks a signed entitlement response and turns its payload into a DeviceEntitlement. Verify
 * requires the Ed25519 algorithm, decodes payload, signature and public key from base64, verifies
 * the signature over the raw payload bytes, then parses the payload and requires its device_id to
 * match. Failures of the listed exception kinds return null instead of throwing.
 */
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using System.Globalization;
using System.Text.Json;

namespace EVSAREL.Presentation.Services.Activation;

public static class EntitlementVerifier
{
    /// <summary>
    /// Decode a base64 value to raw bytes. Accepts URL-safe characters and
    /// input without '=' padding.
    /// </summary>
    public static byte[] Decode(string value)
    {
        var Normal = value.Trim()
            .Replace('-', '+')
            .Replace('_', '/');
        // Pads to a multiple of four: a 10-character value becomes (10 + 3) / 4 * 4 = 12
        // characters, so two '=' are appended.
        return Convert.FromBase64String(Normal.PadRight((Normal.Length + 3) / 4 * 4, '='));
    }

    public static DeviceEntitlement? Verify(
        string response,
        string publicKey,
        string expectedDevice)
    {
        try
        {
            using var Outer = JsonDocument.Parse(response);
            var Root = Outer.RootElement;
            if (Text(Root, "entitlement_algorithm") != "Ed25519")
                return null;
            var PayloadBytes = Decode(Text(Root, "entitlement_payload"));
            var Signature = Decode(Text(Root, "entitlement_signature"));
            var Key = Decode(publicKey);
            // Ed25519 public keys are 32 bytes and signatures 64; other lengths are rejected
            // before the signer is built.
            if (Key.Length != 32 || Signature.Length != 64)
                return null;

            var Verifier = new Ed25519Signer();
            Verifier.Init(false, new Ed25519PublicKeyParameters(Key));
            Verifier.BlockUpdate(PayloadBytes, 0, PayloadBytes.Length);
            if (!Verifier.VerifySignature(Signature))
                return null;

            // The payload is parsed only after the signature check passes, so every field read
            // below comes from the signed bytes.
            using var Inner = JsonDocument.Parse(PayloadBytes);
            var Data = Inner.RootElement;
            if (Text(Data, "device_id") != expectedDevice)
                return null;

            // DeviceKey takes the activation_code value; Offline and Message keep their defaults.
            return new(
                expectedDevice,
                Text(Data, "activation_code"),
                Text(Data, "status"),
                Date(Data, "trial_expires_at"),
                Date(Data, "activated_until"),
                Date(Data, "offline_grace_until"));
        }
        catch (Exception ex) when (
            ex is JsonException or FormatException or
                  ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }

    private static string Text(
        JsonElement Data,
        string Key)
    {
        // A missing or non-string property yields "", which Date turns into null.
        return Data.TryGetProperty(Key, out var Value) &&
            Value.ValueKind == JsonValueKind.String
            ? Value.GetString()!
            : "";
    }

    private static DateTimeOffset? Date(
        JsonElement Data,
        string Key)
    {
        // AssumeUniversal treats timestamps without an offset as UTC.
        return DateTimeOffset.TryParse(
            Text(Data, Key),
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal,
            out var Value)
            ? Value
            : null;
    }
}
