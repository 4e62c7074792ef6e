using System;
using System.Collections.Generic;

namespace Obtalix.Core.Legends
{
    /// <summary>
    /// One cell of a legend sheet: a door or window with all the views to be
    /// placed into it, in page coordinates.
    /// </summary>
    /// <param name="Type">The door or window type.</param>
    /// <param name="Cell">The whole cell, for fencing the views off.</param>
    /// <param name="Elevation">Where the elevation is to land.</param>
    /// <param name="Plan">Where the plan view is to land.</param>
    /// <param name="Header">Where the header goes.</param>
    /// <param name="Table">Where the table goes.</param>
    /// <param name="Quantity">Where the count goes.</param>
    /// <param name="Picture">Where the 3-D picture goes; null for a type that has none.</param>
    /// <param name="ElevationBase">What the elevation hangs off, in page space.</param>
    /// <param name="PlanCentre">Where the opening's own centre is, in the same page space.</param>
    /// <param name="Texts">Everything to write on this cell.</param>
    public sealed record LegendCell(
        OpeningType Type,
        Rect        Cell,
        Rect        Elevation,
        Rect        Plan,
        Rect        Header,
        Rect        Table,
        Rect        Quantity,
        Rect?       Picture,
        PagePoint   ElevationBase,
        PagePoint   PlanCentre,
        IReadOnlyList<LegendText> Texts);

    /// <summary>
    /// One of the sheets a legend page can be sliced into, in page coordinates.
    /// </summary>
    /// <param name="Name">The sheet's name.</param>
    /// <param name="Kind">Door or window.</param>
    /// <param name="Frame">The extent of the sheet's own cells.</param>
    public sealed record LegendSheet(string Name, OpeningKind Kind, Rect Frame);

    /// <summary>
    /// One page of one legend: everything that goes on it and the plot lines
    /// drawn on it.
    /// </summary>
    /// <param name="Key">A stable identifier for the page.</param>
    /// <param name="Name">The page's name.</param>
    /// <param name="Kind">Door or window.</param>
    /// <param name="Cells">The cells.</param>
    /// <param name="Lines">The page's own plot lines in page coordinates.</param>
    /// <param name="Sheets">The sheets the page is sliced into; empty when there are none.</param>
    public sealed record LegendPage(
        string                    Key,
        string                    Name,
        OpeningKind               Kind,
        IReadOnlyList<LegendCell> Cells,
        IReadOnlyList<Segment>    Lines,
        IReadOnlyList<LegendSheet>? Sheets = null)
    {
        /// <summary>The sheets, or none when none were given.</summary>
        public IReadOnlyList<LegendSheet> Sheets { get; init; } = Sheets ?? Array.Empty<LegendSheet>();
    }

    /// <summary>Every page to be made.</summary>
    /// <param name="Pages">The pages.</param>
    public sealed record LegendPlan(IReadOnlyList<LegendPage> Pages);
}
