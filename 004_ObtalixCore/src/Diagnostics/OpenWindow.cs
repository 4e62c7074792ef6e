namespace Obtalix.Core.Diagnostics;

/// <summary>
/// A snapshot of one open Revit document window.
/// </summary>
public sealed record OpenWindow(
    int Id,
    string Title,
    IReadOnlyList<string> CreatorTypes,
    bool IsActive,
    long LastActive);
