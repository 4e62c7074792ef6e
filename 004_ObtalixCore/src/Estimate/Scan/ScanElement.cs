/*
 * Immutable records for scanned model elements and their openings, with sizes in metres and
 * optional extra measures keyed by name.
 */
using System.Collections.Generic;

namespace Obtalix.Core.Estimate.Scan;

public sealed record ScanOpening(
    string UniqueId,
    string Kind,
    string TypeName,
    double WidthM,
    double HeightM,
    double HoleM2);

/// <summary>
/// The last five parameters are optional, so callers may omit them; Measures and Openings stay null
/// rather than empty when omitted.
/// </summary>
public sealed record ScanElement(
    string UniqueId,
    long ElementId,
    ScanCategory Category,
    string FamilyName,
    string TypeName,
    string Mark,
    string LevelName,
    double LevelElevation,
    string Phase,
    string Workset,
    string Material,
    string AssemblyCode,
    double LengthM,
    double AreaM2,
    double VolumeM3,
    bool Demolished,
    string Link,
    string GeometryKey,
    IReadOnlyDictionary<string, double>? Measures = null,
    IReadOnlyList<ScanOpening>? Openings = null,
    string TypeMark = "",
    string Description = "",
    string? Host = null)
{
    /// <summary>
    /// For example, family "Wall" with type "Basic" gives "Wall: Basic".
    /// </summary>
    public string TypeKey => $"{FamilyName}: {TypeName}";
}
