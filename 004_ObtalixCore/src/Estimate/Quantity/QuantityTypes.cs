namespace Obtalix.Core.Estimate.Quantity;

/// <summary>One door/window group: same size, same level. "A type can produce
/// several rows" — this is the detail kept beside the total.</summary>
public sealed record OpeningGroup(
    string Kind,
    string TypeName,
    double WidthM,
    double HeightM,
    int Count,
    double HoleM2);

/// <summary>One element type, all its quantities. <see cref="All"/> carries
/// every variable the formulas can use (metric values only); <see cref="Values"/>
/// is the built-in column set, parallel with
/// <c>QuantityTypeLinkKeys.QuantityColumns</c>.</summary>
public sealed record QuantityTypeRow(
    string TypeKey,
    string FamilyName,
    string TypeName,
    int Count,
    IReadOnlyList<double?> Values,
    IReadOnlyList<string> ElementIds,
    IReadOnlyList<string> Levels,
    IReadOnlyList<OpeningGroup> Openings,
    IReadOnlyDictionary<string, double>? All = null);
