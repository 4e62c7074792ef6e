/*
 * Converts the website's AI replies, an HTTP status plus JSON body, into typed AiAnswer values,
 * and builds the one request body every task shares. Balance and Run parse leniently, map error
 * codes through FailureOf and read the credit snapshot through ReadBalance. Missing or mistyped
 * fields read as zero, empty or null, so callers check Ok rather than catching.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Obtalix.Core.Online;

public sealed record AiBalance(
    bool Enabled,
    int Total,
    int Quota,
    int QuotaLeft,
    int TopupLeft,
    int Daily,
    int UsedToday,
    DateTimeOffset? ResetAt,
    IReadOnlyDictionary<string, int> Prices,
    int TopupTotal = 0)
{
    /// <summary>
    /// Share of credit left over monthly quota plus pack total, rounded and clamped. Total 30,
    /// Quota 100 and TopupTotal 50 give 20. A zero denominator gives 0.
    /// </summary>
    public int Percent => Quota + TopupTotal > 0 ? Math.Clamp((int)Math.Round(100.0 * Total / (Quota + TopupTotal)), 0, 100) : 0;

    /// <summary>
    /// Returns null rather than 0 when no price was sent, so an unknown task stays distinct from a
    /// zero price.
    /// </summary>
    public int? PriceOf(string task) => Prices.TryGetValue(task, out var price) ? price : null;
}

public sealed record AiRun(JsonNode? Result, int Charged, AiBalance Balance);

public sealed record AiAnswer<T>(T? Value, AiFailure? Failure, string? Message, AiBalance? Balance)
{
    /// <summary>
    /// Means Failure is null, not that Value is non-null.
    /// </summary>
    public bool Ok => Failure is null;

    public static AiAnswer<T> Success(T value, AiBalance balance) => new(value, null, null, balance);

    public static AiAnswer<T> Fail(AiFailure failure, string? message = null, AiBalance? balance = null) =>
        new(default, failure, message, balance);
}

public static class AiResponses
{
    // The same request body goes to every task; one flat contract, no per-task shape.
    public static string RunBody(string task, JsonObject input) =>
        new JsonObject { ["task"] = task, ["input"] = input.DeepClone() }.ToJsonString();

    public static AiAnswer<AiBalance> Balance(int status, string body)
    {
        var json = Parse(body);
        // A non-200 balance reply carries no balance, and 401 maps to SignedOut whatever the body
        // says.
        if (status != 200) return AiAnswer<AiBalance>.Fail(FailureOf(status, json), Message(json));

        // A 200 without a readable balance object counts as Server.
        return ReadBalance(json) is { } balance ? AiAnswer<AiBalance>.Success(balance, balance) : AiAnswer<AiBalance>.Fail(AiFailure.Server);
    }

    public static AiAnswer<AiRun> Run(int status, string body)
    {
        var json = Parse(body);
        // Read before the status check so failures such as no_credit still report the current
        // balance.
        var balance = ReadBalance(json?["balance"]);
        if (status != 200) return AiAnswer<AiRun>.Fail(FailureOf(status, json), Message(json), balance);

        return balance is null
            ? AiAnswer<AiRun>.Fail(AiFailure.Server)
            : AiAnswer<AiRun>.Success(new AiRun(json?["result"]?.DeepClone(), Number(json?["charged"]), balance), balance);
    }

    // Anything unrecognised is Server, never Offline: Offline means the device could not reach
    // the website.
    private static AiFailure FailureOf(int status, JsonNode? json) => (status, Text(json?["error"])) switch
    {
        (401, _) => AiFailure.SignedOut,
        (_, "no_credit") => AiFailure.NoCredit,
        (_, "daily_limit") => AiFailure.DailyLimit,
        (_, "too_large") => AiFailure.TooLarge,
        (_, "ai_off") => AiFailure.AiOff,
        (_, "ai_failed") => AiFailure.Failed,
        _ => AiFailure.Server,
    };

    private static AiBalance? ReadBalance(JsonNode? json)
    {
        // The total key marks a body as a balance; without it the body is rejected.
        if (json is not JsonObject o || o["total"] is null) return null;

        var prices = new Dictionary<string, int>(StringComparer.Ordinal);
        if (o["prices"] is JsonObject list)
            foreach (var (task, price) in list)
            {
                // Non-numeric prices become 0, and fractional ones are truncated, so 3.7 becomes
                // 3.
                prices[task] = Number(price);
            }

        // Only a JSON true enables the service, and an absent or unparseable reset_at becomes
        // null.
        return new AiBalance(
            o["enabled"]?.GetValueKind() == JsonValueKind.True,
            Number(o["total"]),
            Number(o["quota"]),
            Number(o["quota_left"]),
            Number(o["topup_left"]),
            Number(o["daily"]),
            Number(o["used_today"]),
            DateTimeOffset.TryParse(Text(o["reset_at"]), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var reset) ? reset : null,
            prices,
            Number(o["topup_total"]));
    }

    private static JsonNode? Parse(string body)
    {
        // Malformed JSON gives null, so every field reads as missing.
        try { return JsonNode.Parse(body); } catch (JsonException) { return null; }
    }

    /// <summary>
    /// A message is returned only alongside an error code.
    /// </summary>
    private static string? Message(JsonNode? json) => json is JsonObject o && o["error"] is not null ? Text(o["message"]) : null;

    /// <summary>
    /// Non-string values, numbers included, read as empty.
    /// </summary>
    private static string Text(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var text) ? text : string.Empty;

    // Credits are whole : a price that arrives as 3.0 still means 3.
    private static int Number(JsonNode? node) => node is JsonValue v
        ? v.TryGetValue<int>(out var whole) ? whole : v.TryGetValue<double>(out var real) ? (int)real : 0
        : 0;
}
