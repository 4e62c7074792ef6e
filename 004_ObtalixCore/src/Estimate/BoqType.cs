using Obtalix.Core.Estimate.Scan;

namespace Obtalix.Core.Estimate;

/// <summary>
/// One product type and how many of it the project has — a row of the BOQ.
///
/// A type is made of: family + type name + model code (the product code).
/// </summary>
/// <param name="TypeKey">The stable key of the type.</param>
/// <param name="Values">
/// The type's numeric schedule values, keyed by schedule field name. This is
/// what the formula editor offers as variables.
/// </param>
/// <param name="ElementIds">
/// The drawn elements of this type, when the scan kept them.
/// </param>
/// <param name="PieceLengths">
/// Each individual member's own length, one entry per drawn element, or null
/// when there are none.
/// </param>
public sealed record BoqType(
    ScanCategory Category,
    string TypeKey,
    string FamilyName,
    string TypeName,
    string ModelCode,
    int Count,
    IReadOnlyDictionary<string, double> Values,
    IReadOnlyList<string> Levels,
    IReadOnlyList<string>? ElementIds = null,
    string Level = "",
    int LevelOrder = 0,
    IReadOnlyList<double>? PieceLengths = null);
