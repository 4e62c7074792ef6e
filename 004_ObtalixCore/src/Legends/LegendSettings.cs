using Obtalix.Core.Setup;

namespace Obtalix.Core.Legends;

/// <summary>
///     What to draw into a door and window legend: the rows each cell's
///     table lists, the drawing scale, whether pictures are shown, and the
///     page the cells are laid onto.
/// </summary>
public sealed record LegendSettings(
    IReadOnlyList<LegendRow> Rows,
    int Scale = 50,
    bool Pictures = true,
    bool IntoOpenLegend = false,
    ObtalixStandards? Standards = null,
    LegendPageSetup? Page = null,
    string SetKey = LegendLayout.DefaultSetKey,
    bool Separate = false,
    int DoorSheetsBefore = 0,
    int WindowSheetsBefore = 0
)
{
    /// <summary>
    ///     The page the cells are laid onto, or an A3 landscape page when none
    ///     is given.
    /// </summary>
    public LegendPageSetup PageSetup => Page ?? new LegendPageSetup("A3", true, 420, 297, 2, 4, 50, 15, 15, 15, 15);

    /// <summary>
    ///     How big the page's grid can grow, in millimetres of paper.
    /// </summary>
    public (double Width, double Height) PageArea => PageSetup.Area;

    /// <summary>
    ///     How many rows of the grid the page allows, at least one.
    /// </summary>
    public int GridRows => Math.Max(1, PageSetup.Rows);

    /// <summary>
    ///     How many columns of the grid the page allows: how many types a
    ///     row of cells can hold before one moves to the next row.
    /// </summary>
    public int GridColumns => Math.Max(1, PageSetup.Columns);

    /// <summary>
    ///     How tall a <see cref="TextRole" /> is, in millimetres of paper, as
    ///     the standards say it should be.
    /// </summary>
    public double Height(TextRole role) => (Standards ?? Setup.Standards.Defaults).Text[role].SizeMm;

    /// <summary>
    ///     How much wider a run of text comes out where it is bold, either
    ///     asked for or as the standards set it - what
    ///     <see cref="LegendLayout.TextWidthMm" /> is multiplied by.
    ///     Defaults to plain text.
    /// </summary>
    public double WidthFactor(TextRole role, bool bold = false) => bold || IsBold(role) ? 1.1 : 1;

    /// <summary>
    ///     Whether the standards set <see cref="TextRole" /> bold rather than
    ///     plain.
    /// </summary>
    public bool IsBold(TextRole role) => (Standards ?? Setup.Standards.Defaults).Text[role].Bold;
}
