using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;

namespace Obtalix.Core.Online;

/// <summary>
/// What survives between runs: the session token and the account it belongs to.
/// </summary>
/// <param name="Token">The session token.</param>
/// <param name="Account">The account the token was issued to.</param>
public sealed record StoredAccount(string Token, OnlineAccount Account)
{
    /// <summary>
    /// Camel-case names both ways, so text written by ToJson reads back only through these same
    /// options.
    /// </summary>
    static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>Serialises the record.</summary>
    /// <returns>The JSON text.</returns>
    public string ToJson() => JsonSerializer.Serialize(this, Options);

    /// <summary>Reads a record written by <see cref="ToJson"/>.</summary>
    /// <param name="json">The JSON text.</param>
    /// <returns>The record, or <see langword="null"/> when the text holds none.</returns>
    public static StoredAccount? FromJson(string json)
    {
        try
        {
            // A record with an empty token or no account email counts as absent, so callers never
            // get a half-read session.
            return JsonSerializer.Deserialize<StoredAccount>(json, Options) is { Token.Length: > 0, Account.Email: not null } stored
                ? stored
                : null;
        }
        catch (JsonException)
        {
            // Malformed text is treated as no stored account rather than an error.
            return null;
        }
    }
}
