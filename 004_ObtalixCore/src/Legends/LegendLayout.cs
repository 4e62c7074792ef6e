using System.Globalization;
using System.Text.RegularExpressions;
using Obtalix.Core.Setup;

namespace Obtalix.Core.Legends;

/// <summary>
///     Arranges the opening types into legend cells, one per type, each
///     showing its elevation and plan above a header, a table of its
///     properties and its quantity. Cells fill the page's grid row by row;
///     once a sheet's grid is full, the kind continues on its next sheet.
///     <para>
///         Plain geometry out, in millimetres of paper.
///     </para>
/// </summary>
public static class LegendLayout
{
    public const string DefaultSetKey = "set";

    // The name of the legend holding the whole drawn set.
    public const string SetName = "Door Window Legend";
    public const double SheetGapMm = 50;

    public const double RowPitchFactor = 1.7;
    public const double MinQuantityMm = 6;

    // A cell's own dimensions, all in millimetres of paper, the same
    // unit the page is laid out in. The labels column is at least this
    // wide, wider where its longest label needs it.
    public const double LabelColumnMm = 22;
    public const double DimensionSideMm = 18;
    public const double RightMarginMm = 6;
    public const double PictureMm = 24;
    public const double ElevationSpareMm = 10;
    public const double MinPlanMm = 16;
    public const double PlanSpareMm = 6;

    public const int MaxSwingModelMm = 1000;
    public const double DimensionOffsetMm = 7;

    /// <summary>The key of the legend already open, used when the set is drawn into it.</summary>
    public const string OpenLegendKey = "open";

    /// <summary>A sheet's place within a setting-out, so the same sheet in
    ///     different drawings stays apart.</summary>
    public static string SheetKey(string setKey, string sheet) => setKey + ":" + sheet;

    /// <summary>Lays each opening type out as a legend cell.</summary>
    public static LegendPlan Plan(IEnumerable<OpeningType> types, LegendSettings settings)
    {
        ArgumentNullException.ThrowIfNull(types);
        ArgumentNullException.ThrowIfNull(settings);

        var all = types.ToList();
        var doors = Sorted(all, o => o.Kind is OpeningKind.Door);
        var windows = Sorted(all, o => o.Kind is OpeningKind.Window);
        // With no doors and no windows the plan holds no pages at all. Types of any other kind are
        // dropped here.
        if (doors.Count + windows.Count == 0) return new LegendPlan([]);

        var page = settings.PageSetup;
        var (sheetW, sheetH) = page.Sheet;
        var (setW, setH) = page.Area;
        var (originX, originY) = page.Origin;
        var gridColumns = settings.GridColumns; // every cell sits at its grid position
        var gridRows = settings.GridRows;
        var cellW = setW / gridColumns;
        var rowH = setH / gridRows;
        // Doors and windows share one plan height, so their cells line up alike.
        var planH = PlanHeight(doors.Concat(windows).ToList(), settings);

        var all2 = new List<LegendCell>();
        var sheets = new List<LegendSheet>();
        var pages = new List<LegendPage>();
        // Each kind fills its own column of sheets, the windows to the right
        // of the doors.
        var windowLeft = doors.Count > 0 ? sheetW + SheetGapMm : 0;

        foreach (var (kind, group, left, name, before) in new (
            OpeningKind Kind, List<OpeningType> Types, double Left, string Name, int Before)[]
        {
            (OpeningKind.Door, doors, 0, "D", settings.DoorSheetsBefore),
            (OpeningKind.Window, windows, windowLeft, "W", settings.WindowSheetsBefore)
        })
        {
            var perSheet = gridColumns * gridRows;
            // Rounds up, so with a 2 by 4 grid 9 types need two sheets. A kind with no types gets
            // no sheet at all.
            var sheetCount = (group.Count + perSheet - 1) / perSheet;
            for (var sheet = 0; sheet < sheetCount; sheet++)
            {
                // A legend split into pages puts every sheet at the origin, each on its own page;
                // a single legend stacks each kind's sheets downwards, a sheet height plus
                // SheetGapMm apart.
                var bounds = settings.Separate
                    ? new Rect(0, 0, sheetW, sheetH) // each one on its own sheet
                    : new Rect(left, sheet * (sheetH + SheetGapMm), sheetW, sheetH);
                // Only a legend split into separate pages counts on from the sheets drawn before
                // it, so "D-01" becomes "D-04" after three earlier door sheets; in a single legend
                // the numbering always starts at 01.
                var number = $"{name}-{sheet + 1 + (settings.Separate ? before : 0):00}";
                var onSheet = group.Skip(sheet * perSheet).Take(perSheet).ToList();
                var cells = new List<LegendCell>();
                for (var i = 0; i < onSheet.Count; i++)
                {
                    // Cells fill a row left to right before moving down: with 4 columns the sixth
                    // cell (i = 5) sits in column 1, row 1.
                    var x = bounds.X + originX + i % gridColumns * cellW;
                    var y = bounds.Y + originY + i / gridColumns * rowH;
                    // the same elevation height for every cell in the setting-out
                    cells.Add(Cell(onSheet[i], x, y, cellW, rowH - planH - Below(settings), planH, settings));
                }

                if (settings.Separate)
                {
                    pages.Add(new LegendPage(SheetKey(settings.SetKey, number), $"{SetName} - {number}", kind, cells,
                        Lines(cells, settings), [new LegendSheet(number, kind, bounds)]));
                }
                else
                {
                    sheets.Add(new LegendSheet(number, kind, bounds));
                    all2.AddRange(cells);
                }
            }
        }

        if (settings.Separate) return new LegendPlan(pages);

        // The whole set goes either into the legend already open or under the setting-out's own
        // key.
        var key = settings.IntoOpenLegend ? OpenLegendKey : settings.SetKey;
        // The single legend takes the door kind whenever any door exists, even when it also holds
        // windows.
        var legendKind = doors.Count > 0 ? OpeningKind.Door : OpeningKind.Window;
        return new LegendPlan([new LegendPage(key, SetName, legendKind, all2, Lines(all2, settings), sheets)]);
    }

    static List<OpeningType> Sorted(IEnumerable<OpeningType> types, Func<OpeningType, bool> of)
    {
        return
        [
            .. types
                .Where(of)
                // doors and windows without a type mark go last so the
                // order stays deterministic
                .OrderBy(type => type.TypeMark.Length == 0)
                .ThenBy(type => NaturalKey(type.TypeMark), StringComparer.Ordinal)
                .ThenBy(type => type.Row.Label, StringComparer.CurrentCulture)
        ];
    }

    /// <summary>How tall the plan graphic is - the widest door's swing, capped
    ///     at <see cref="MaxSwingModelMm" /> and drawn at scale, plus a little
    ///     spare room - but at least <see cref="MinPlanMm" />.</summary>
    static double PlanHeight(List<OpeningType> types, LegendSettings settings) =>
        Math.Max(MinPlanMm, types.Where(o => o.Kind is OpeningKind.Door)
            .Select(o => Math.Min(o.WidthMm, MaxSwingModelMm) / (double)settings.Scale + PlanSpareMm)
            .DefaultIfEmpty(0).Max());

    /// <summary>The room a cell keeps below its plan - the header, the table,
    ///     and the quantity line.</summary>
    static double Below(LegendSettings settings) =>
        HeaderHeight(settings) + TableHeight(settings) + QuantityHeight(settings);

    /// <summary>How far down a legend table one labels run sits from the last.</summary>
    public static double RowPitch(LegendSettings settings) => settings.Height(TextRole.Detail) * RowPitchFactor;

    /// <summary>How high the legend table's rows run: one pitch per row, with
    ///     a little headroom.</summary>
    static double TableHeight(LegendSettings settings) => settings.Rows.Count * RowPitch(settings) + 2;

    /// <summary>How far down the type mark's value sits within a cell's
    ///     header - below the TypeMark label at its top.</summary>
    static double HeaderValueY(LegendSettings settings) => 0.6 + settings.Height(TextRole.Detail) + 1;

    /// <summary>How tall a cell's header strip runs - down to the type mark's
    ///     value, one subheading line for it, and a little margin below.</summary>
    static double HeaderHeight(LegendSettings settings) =>
        HeaderValueY(settings) + settings.Height(TextRole.Subheading) + 1.2;

    /// <summary>How tall the <c>N ชุด</c> line runs - well over the taller of
    ///     its two text sizes, so both sit comfortably in the bottom row, but
    ///     at least <see cref="MinQuantityMm" />.</summary>
    static double QuantityHeight(LegendSettings settings) =>
        Math.Max(MinQuantityMm, Math.Max(settings.Height(TextRole.Subheading), settings.Height(TextRole.Detail)) * 2.4);

    /// <summary>How wide text comes out once the standards have sized it at
    ///     <paramref name="role" />, widened where it is bold.
    /// </summary>
    static double WidthOf(string text, TextRole role, LegendSettings settings, bool bold = false) =>
        TextWidthMm(text, settings.Height(role)) * settings.WidthFactor(role, bold);

    /// <summary>How wide the labels column runs - its longest label's own width,
    ///     plus a little breathing room either side, but no narrower than
    ///     <see cref="LabelColumnMm" /> would be.</summary>
    public static double LabelColumn(LegendSettings settings) =>
        Math.Max(LabelColumnMm,
            settings.Rows.Select(row => WidthOf(row.Label, TextRole.Detail, settings, true))
                .Append(WidthOf("TypeMark", TextRole.Detail, settings, true))
                .DefaultIfEmpty(0).Max() + 3);

    /// <summary>Roughly how wide a piece of text comes out at the given height in
    ///     millimetres of paper: every character but a non-spacing mark counts as
    ///     three quarters of the height.</summary>
    public static double TextWidthMm(string text, double heightMm) =>
        text.Count(c => char.GetUnicodeCategory(c) is not UnicodeCategory.NonSpacingMark) * heightMm * 0.75;

    /// <summary>Builds one cell from its elevation and plan frames, its header,
    ///     the table of its labels and its own quantity line below that table.
    ///     The cell's whole height runs to the bottom of that last line. The
    ///     plan graphic's own height is given when the grid was sized, the same
    ///     every cell keeps.</summary>
    static LegendCell Cell(OpeningType type, double x, double y, double width, double elevationMm, double planMm, LegendSettings settings)
    {
        // A negative elevation, from a row too short for the strips below it, would flip the
        // frame, so it is clamped to zero and the cell runs past its row instead.
        elevationMm = Math.Max(0, elevationMm);
        var elevation = new Rect(x, y, width, elevationMm);
        var plan = new Rect(x, elevation.Bottom, width, planMm);
        var header = new Rect(x, plan.Bottom, width, HeaderHeight(settings));
        var table = new Rect(x, plan.Bottom + HeaderHeight(settings), width, TableHeight(settings));
        var quantity = new Rect(x, table.Bottom, width, QuantityHeight(settings));
        double Middle(TextRole role) => quantity.Y + (quantity.Height - settings.Height(role)) / 2;

        var pitch = RowPitch(settings);
        var picture = settings.Pictures ? new Rect(elevation.Right - PictureMm, elevation.Y, PictureMm, PictureMm) : null;
        var labelWidth = LabelColumn(settings);
        var sideLeft = x + DimensionSideMm;
        // With pictures on, the dimension side stops where the picture starts, at the elevation's
        // right edge.
        var sideRight = elevation.Right - (settings.Pictures ? PictureMm : RightMarginMm);
        var sideCentre = (sideLeft + sideRight) / 2;
        var valueX = x + labelWidth + 1.5;
        // the type mark's value sits below its label, centred across the
        // labels column
        var valueY = header.Y + HeaderValueY(settings);

        var texts = new List<LegendText>
        {
            new("Elevation View", x + 1.5, elevation.Y + 1.5, TextRole.Subheading),
            new("ระดับพื้น", x + 1.5, elevation.Bottom - settings.Height(TextRole.MinorDetail) - 1.5, TextRole.MinorDetail),
            new("Plan View", x + 1.5, plan.Y + 1.5, TextRole.Subheading),
            new("TypeMark", x + 1.5, header.Y + 0.6, TextRole.Detail, TextAlign.Left, true),
            new(type.TypeMark, x + labelWidth / 2, valueY, TextRole.Subheading, TextAlign.Centre),
            new(type.Description, valueX, header.Y + (header.Height - settings.Height(TextRole.Detail)) / 2, TextRole.Detail, TextAlign.Left, true),
            new("Qty.", x + labelWidth / 2, Middle(TextRole.Subheading), TextRole.Subheading, TextAlign.Centre),
            new($"{type.Row.Count} ชุด", (x + labelWidth + table.Right) / 2, Middle(TextRole.Detail), TextRole.Detail,
                TextAlign.Centre, true)
        };
        for (var i = 0; i < settings.Rows.Count; i++)
        {
            // Each row's label and value share one baseline, stepped down by RowPitch.
            var rowY = table.Y + 1 + i * pitch;
            texts.Add(new LegendText(settings.Rows[i].Label, x + 1.5, rowY, TextRole.Detail, TextAlign.Left, true));
            texts.Add(new LegendText(LegendRows.ValueOf(type, settings.Rows[i]), valueX, rowY, TextRole.Detail, TextAlign.Left, false));
        }

        return new LegendCell(type,
            new Rect(x, y, width, quantity.Bottom - y),
            elevation, plan, header, table, quantity, picture,
            new PagePoint(sideCentre, elevation.Bottom - (double)Math.Max(0, type.SillMm) / settings.Scale),
            new PagePoint(sideCentre, plan.Y + plan.Height * (type.Kind is OpeningKind.Door ? 0.5 : 0.62)),
            texts);
    }

    static IReadOnlyList<Segment> Lines(IEnumerable<LegendCell> cells, LegendSettings settings)
    {
        var labelWidth = LabelColumn(settings);
        var lines = new List<Segment>();
        foreach (var cell in cells)
        {
            var c = cell.Cell;
            lines.Add(Segment.Of(c.X, c.Y, c.Right, c.Y));
            lines.Add(Segment.Of(c.X, c.Bottom, c.Right, c.Bottom));
            lines.Add(Segment.Of(c.X, c.Y, c.X, c.Bottom));
            lines.Add(Segment.Of(c.Right, c.Y, c.Right, c.Bottom));
            foreach (var y in new[] { cell.Plan.Y, cell.Header.Y, cell.Table.Y, cell.Quantity.Y })
                lines.Add(Segment.Of(c.X, y, c.Right, y));
            var borderLeft = c.X + labelWidth; // the labels column's right edge
            // The label divider runs from the header down to the cell's bottom, leaving the
            // elevation and plan at full width.
            lines.Add(Segment.Of(borderLeft, cell.Header.Y, borderLeft, c.Bottom));
        }

        // Cells side by side share an edge, and Distinct drops it when both produce the same
        // segment.
        return lines.Distinct().ToList();
    }

    // numeric-aware compare, so D-2 sorts before D-10 within a mixed alphanumeric mark
    static string NaturalKey(string mark) => Regex.Replace(mark.ToUpperInvariant(), @"\d+", digits => digits.Value.PadLeft(10, '0'));
}
