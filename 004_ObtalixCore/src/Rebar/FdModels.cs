namespace Obtalix.Core.Rebar;

/// <summary>A bar note: the side it is on, the bar, the count, the spacing and an optional id.</summary>
public sealed record FdBarNote(string Side, string Bar, int Count, double Spacing, string? Id = null);

/// <summary>One reference grid line: its name, whether it is vertical, and where it is.</summary>
public readonly record struct FdGrid(string Name, bool Vertical, double At);

/// <summary>One row of the detail list: partition, sheet, type name, size, footing count, anchor,
/// scale, status, stand-in, the list of changes, when it was made, and whether it can be updated.</summary>
public sealed record FdListRow(
    string Partition, string Sheet, string TypeName, string Size, int Footings, string Anchor,
    int Scale, FdStatus Status, string StandIn, System.Collections.Generic.IReadOnlyList<string> Changes,
    System.DateTime? MadeAt, bool CanUpdate);
