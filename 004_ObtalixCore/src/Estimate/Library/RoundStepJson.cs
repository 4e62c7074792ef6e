using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obtalix.Core.Estimate.Library;

/// <summary>
/// Reads and writes <see cref="RecipeItem.RoundUp"/>: a number, a numeric string or null (none, 0),
/// normalized so that equal steps read back equal (0.50 and 0.5 both as 0.5, any zero as 0).
/// </summary>
public sealed class RoundStepJson : JsonConverter<decimal>
{
    public override decimal Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => Normal(reader.TokenType switch
    {
        JsonTokenType.Number => reader.GetDecimal(),
        JsonTokenType.String when decimal.TryParse(reader.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var d) => d,
        JsonTokenType.Null => 0m,
        _ => throw new JsonException("RoundUp: not a number"),
    });

    public override void Write(Utf8JsonWriter writer, decimal value, JsonSerializerOptions options) =>
        writer.WriteNumberValue(Normal(value));

    private static decimal Normal(decimal value) => value == 0m ? 0m : value / 1.0000000000000000000000000000m;
}
