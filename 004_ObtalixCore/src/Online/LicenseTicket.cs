using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Obtalix.Core.Online;

/// <summary>
/// The body the server signed: a flat object whose member order is the signing
/// order. Key order is deliberately not normalised — the server signs the bytes
/// as it sent them — but the claims are parsed out of order-independent
/// <see cref="JsonObject"/> lookups.
/// </summary>
public sealed record SignedTicket(string Ticket, string Signature);

/// <summary>
/// The verified claims of one ticket for one device. Times are absolute
/// instants; nothing here reads the local clock, so a lying clock can move
/// <c>LocalClock.CanMove</c> but never these.
/// </summary>
public sealed record LicenseTicket(
    string Email,
    int DeviceId,
    bool Enforced,
    string Kind,
    bool Stopped,
    DateTimeOffset? ExpiresAt,
    DateTimeOffset IssuedAt,
    DateTimeOffset ValidUntil)
{
    /// <summary>
    /// Verifies and parses a ticket. The signature is checked over the exact
    /// bytes received, before anything is parsed out of them, with ECDSA and
    /// SHA-256 against the given key no matter what the message claims. Null for
    /// anything invalid — bad base64, a wrong signature, JSON that does not parse,
    /// or a missing email — so a caller has nothing to handle but "no ticket".
    /// </summary>
    public static LicenseTicket? Read(SignedTicket signed, string publicKeyPem)
    {
        try
        {
            var bytes = Convert.FromBase64String(signed.Ticket);
            var signature = Convert.FromBase64String(signed.Signature);

            // The key comes only from the given PEM, so the message has no say in which key or
            // algorithm verifies it.
            using var key = ECDsa.Create();
            key.ImportFromPem(publicKeyPem);
            // Verification runs over the decoded bytes exactly as received, before any parsing, so
            // reordering or re-serialising the JSON first would break every signature.
            if (!key.VerifyData(bytes, signature, HashAlgorithmName.SHA256))
                return null;

            // A signed body that is valid JSON but not an object, such as an array or a bare
            // string, still counts as no ticket.
            if (JsonNode.Parse(Encoding.UTF8.GetString(bytes)) is not JsonObject body)
                return null;

            var email = Json.Text(body["email"]);
            if (string.IsNullOrEmpty(email))
                return null;

            // Only a missing email rejects a ticket. Other absent claims take defaults: a device
            // id from Json.Int, false for the flags, and MinValue for the two times, which places
            // them before any real instant.
            return new LicenseTicket(
                Email: email,
                DeviceId: Json.Int(body["device_id"]),
                Enforced: body["enforced"] is JsonValue e && e.TryGetValue(out bool enforced) && enforced,
                // "none" when the claim is absent, which is how an unexpired
                // ticket used to be and must keep reading as one.
                Kind: Json.TextOrNull(body["kind"]) ?? "none",
                Stopped: body["stopped"] is JsonValue s && s.TryGetValue(out bool stopped) && stopped,
                // Absent for a perpetual ticket, which is a different ticket
                // rather than one meaning "never", so it is never invented.
                ExpiresAt: Time(body["expires_at"]),
                IssuedAt: Time(body["issued_at"]) ?? DateTimeOffset.MinValue,
                ValidUntil: Time(body["valid_until"]) ?? DateTimeOffset.MinValue);
        }
        catch (Exception e) when (
            e is FormatException or CryptographicException or JsonException or ArgumentException)
        {
            // Only parse, key and crypto failures are turned into null; any other exception still
            // propagates to the caller.
            return null;
        }
    }

    /// <summary>
    /// A time with no offset is read as UTC rather than local time, so the same ticket gives the
    /// same instant on every machine.
    /// </summary>
    private static DateTimeOffset? Time(JsonNode? node) =>
        DateTimeOffset.TryParse(Json.Text(node), CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var at) ? at : null;
}

/// <summary>One licensed device as the server reports it, for the add-in's own
/// list. <c>ActiveAt</c> is the server's last read of the device, and null for a
/// device that never obtained a ticket.</summary>
public sealed record SeatHolder(
    int DeviceId,
    string Name,
    string RevitVersion,
    DateTimeOffset? ActiveAt);
