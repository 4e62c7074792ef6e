using System.Collections.Generic;

namespace Obtalix.Core.QuickStructure;

/// <summary>
/// A gridline, expressed as a single straight line in plan (millimetres).
/// </summary>
public sealed record QsGrid(string Id, string Name, double X1, double Y1, double X2, double Y2);

/// <summary>
/// A storey of the project. <paramref name="ElevationMm"/> is the level's elevation in millimetres.
/// </summary>
public sealed record QsLevel(string Id, string Name, double ElevationMm);

/// <summary>
/// An element type. <paramref name="Label"/> is shown as "Family : Name" so
/// the user can always tell identically-named types apart.
/// </summary>
public sealed record QsType(
    string Id,
    string Family,
    string Name,
    double WidthMm,
    double LengthMm,
    double HeightMm,
    string? Material = null)
{
    /// <summary>
    /// Joins Family and Name with " : ", so a type "Pad" in family "Footing" gives "Footing : Pad".
    /// Two types that share a Name but differ in Family still get distinct labels, while the label
    /// alone cannot tell apart a separator inside either part.
    /// </summary>
    public string Label => Family + " : " + Name;
}

/// <summary>
/// Whether a level is used, and the reduction in millimetres applied at that level.
/// </summary>
public sealed record QsLevelChoice(string LevelId, bool On, double ReduceMm);

/// <summary>
/// What the user chose for generation.
/// </summary>
public sealed record QsSettings(
    QsType Footing,
    QsType Column,
    QsType Beam,
    IReadOnlyList<QsLevelChoice> Levels,
    double BaseOffsetMm,
    IReadOnlyCollection<string>? GridIds = null);
