namespace Obtalix.Core.Sheets;

/// <summary>
/// A view that can go on a sheet, as the reader found it: its browser folders, whether it is
/// already on a sheet (and which), its kind and scale, and its size on paper in feet (zero until measured).
/// </summary>
/// <param name="PlacedOnSheetNumber">The sheet the view is already on; null when it is free to place.</param>
/// <param name="Folders">The project browser's folder names for the view, top first.</param>
/// <param name="BrowserGroup">The view's type order in the browser.</param>
/// <param name="BrowserFilteredByType">False when the browser organisation's filter leaves the view out.</param>
public sealed record ViewCandidate(
    string GlobalId,
    string Name,
    string? PlacedOnSheetNumber,
    ViewKind Kind,
    int Scale,
    double PaperWidth,
    double PaperHeight,
    IReadOnlyList<string> Folders,
    int BrowserGroup,
    bool BrowserFilteredByType)
{
    public bool IsAlreadyPlaced => PlacedOnSheetNumber is not null;

    /// <summary>The folder path the tree files the view under; empty puts it among the loose views.</summary>
    public IReadOnlyList<string> FolderPath => Folders;

    /// <summary>Whether the browser organisation (by discipline) files the view.</summary>
    public bool HasDiscipline => BrowserFilteredByType && Folders.Count > 0;

    public int TypeOrder => BrowserGroup;
}
