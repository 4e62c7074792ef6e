/*
 * Holds role-keyed text and dimension styles; each With overload copies one dictionary, sets one
 * entry and returns a new record.
 */
namespace Obtalix.Core.Setup;

public sealed record ObtalixStandards(
    IReadOnlyDictionary<TextRole, TextStyle> Text,
    IReadOnlyDictionary<DimensionRole, DimensionStyle> Dimensions
)
{
    public ObtalixStandards With(TextRole role, TextStyle style)
    {
        return this with { Text = new Dictionary<TextRole, TextStyle>(Text) { [role] = style } };
    }

    public ObtalixStandards With(DimensionRole role, DimensionStyle style)
    {
        return this with
        {
            Dimensions = new Dictionary<DimensionRole, DimensionStyle>(Dimensions)
            {
                [role] = style,
            },
        };
    }

    /// <summary>
    /// Every enum role must be present in both dictionaries, or the indexer throws.
    /// </summary>
    public bool Equals(ObtalixStandards? other)
    {
        return other is not null
            && Enum.GetValues<TextRole>().All(role => Text[role] == other.Text[role])
            && Enum.GetValues<DimensionRole>()
                .All(role => Dimensions[role] == other.Dimensions[role]);
    }

    /// <summary>
    /// Hashes only Heading, which equal standards share, so it agrees with Equals.
    /// </summary>
    public override int GetHashCode()
    {
        return Text[TextRole.Heading].GetHashCode();
    }
}
