using System.Globalization;

namespace Obtalix.Core.Rebar;

/// <summary>Footing counterpart of RbSheet. Holds everything a footing sheet is made of that is NOT
/// model data: the titles, the view names and the slots on the paper. It is host-free, so a footing
/// sheet looks the same in every host and what a sheet says can be checked without opening one.</summary>
public static class FrSheet
{
    /// <summary>
    /// The View text goes into view names and the Heading text into titles; every part must have an
    /// entry here or ViewName and Heading throw.
    /// </summary>
    private static readonly IReadOnlyDictionary<FrSheetPart, (string View, string Heading)> Parts =
        new Dictionary<FrSheetPart, (string, string)>
        {
            [FrSheetPart.Plan] = ("PLAN(แปลนขยาย)", "FOUNDATION PLAN (แปลนฐานราก)"),
            [FrSheetPart.LongSection] = ("SECTION A-A(รูปตัดตามยาว)", "LONGITUDINAL SECTION A-A (รูปตัดตามยาว)"),
            [FrSheetPart.Section] = ("SECTION B-B(รูปตัดตามขวาง)", "CROSS SECTION B-B (รูปตัดตามขวาง)"),
            [FrSheetPart.Iso] = ("3D(ภาพสามมิติ)", "3D ISOMETRIC VIEW (ภาพสามมิติ)"),
            [FrSheetPart.CutList] = ("CUT LIST(รายการตัดเหล็ก)", "REBAR CUT LIST (ตารางปริมาณเหล็ก)"),
            [FrSheetPart.Shape] = ("REBAR SHAPE(รายละเอียดตัดเหล็ก)", "REBAR SHAPE DETAIL (รายละเอียดตัดเหล็ก)"),
        };

    /// <summary>The paper sizes a footing sheet can be laid out on, landscape, in mm.</summary>
    public static readonly IReadOnlyList<FrPaper> Papers =
    [
        new FrPaper("A4", 297, 210),
        new FrPaper("A3", 420, 297),
        new FrPaper("A2", 594, 420),
        new FrPaper("A1", 841, 594),
        new FrPaper("A0", 1189, 841),
    ];

    /// <summary>The margin kept empty around every sheet, mm — the printable border. Layout, the viewport
    /// layout and the sheet-fill measurement agree on it from here so none carries its own copy.</summary>
    public const double PaperBorderMm = 15;

    /// <summary>Groups footings into sheets, one sheet per type of footing: the type mark when there is
    /// one, the type name otherwise.</summary>
    public static string Partition(string typeMark, string typeName) =>
        string.IsNullOrWhiteSpace(typeMark) ? typeName : typeMark.Trim();

    /// <summary>What a rebar run is called: count, bar, spacing and direction, or the tie wording for a
    /// tie. The spacing is written with the invariant culture.</summary>
    public static string Label(FrRun run) => run.Set != FrSet.Tie
        ? $"{run.Count} - {FrCutList.Display(run.Bar)}. (@={run.Spacing.ToString("0", CultureInfo.InvariantCulture)} mm) " +
          $"({(run.Dir == FrDir.Short ? "ทางสั้น" : "ทางยาว")})"
        : $"{run.Count} - {FrCutList.Display(run.Bar)}. (รัดรอบ)";

    /// <summary>What one run weighs — FrCutList works it out; this gives whoever only has the run one
    /// call to the weight.</summary>
    public static double Kg(FrRun run) => FrCutList.Rows(new FrPlan(
        new FrFooting("", "", "", 1, 1, 1), new FrCover(0, 0, 0),
        new[] { run }, Array.Empty<FrNote>(), Array.Empty<string>(), ""), 1)[0].Kg;

    /// <summary>The name of the view that becomes a part of the sheet, from the partition and the part
    /// it shows, so two parts of one sheet never share a name.</summary>
    public static string ViewName(string partition, FrSheetPart part) => partition + "_" + Parts[part].View;

    /// <summary>The view type the view of a part is made with. Null for the cut list, which is not a
    /// view.</summary>
    public static string? ViewType(FrSheetPart part) => part switch
    {
        FrSheetPart.Plan => "LORRIVAN_Footing Plan(แปลนฐานราก)",
        FrSheetPart.LongSection or FrSheetPart.Section => "LORRIVAN_Footing Section(รูปตัดฐานราก)",
        FrSheetPart.Shape => "LORRIVAN_Footing Rebar Shape(รายละเอียดตัดเหล็ก)",
        FrSheetPart.Iso => "LORRIVAN_Footing 3D(ภาพสามมิติ)",
        _ => null,
    };

    /// <summary>
    /// The title written over a part; throws for a part with no entry in Parts.
    /// </summary>
    public static string Heading(FrSheetPart part) => Parts[part].Heading;

    /// <summary>The sheet's whole name — one type of footing per sheet, so the partition is all that
    /// tells them apart.</summary>
    public static string SheetName(string partition) => "แบบขยายฐานราก " + partition;

    /// <summary>A sheet's name once it can be more than one — layout says what tells them apart. The first
    /// keeps the bare name, so a foundation that fits on one sheet is read exactly as before paging.</summary>
    public static string SheetName(string partition, int index, string layout) =>
        index == 0 || string.IsNullOrWhiteSpace(layout) ? SheetName(partition) : SheetName(partition) + " (" + layout + ")";

    /// <summary>A sheet's identity — what a foundation's sheets are told apart by. The first keeps the
    /// bare key so a key made before paging still finds its own views.</summary>
    public static string SheetKey(string partition, int index) =>
        index == 0 ? partition + "|sheet" : $"{partition}|sheet{index + 1}";

    /// <summary>The partition and the index a sheet key names, or null when the key holds no sheet
    /// marker or no readable sheet number after it.</summary>
    public static (string Key, int Index)? SheetOfKey(string key)
    {
        // Must match the text SheetKey writes.
        const string marker = "|sheet";
        // The last marker is taken so a partition that itself holds "|sheet" still splits at the
        // sheet part.
        int at = key.LastIndexOf(marker, StringComparison.Ordinal);
        if (at < 0) return null;

        string rest = key[(at + marker.Length)..];
        // A marker with nothing after it is the first sheet's bare key, so SheetKey(p, 0) reads
        // back as (p, 0).
        if (rest.Length == 0) return (key[..at], 0);
        // NumberStyles.None rejects a sign, spaces and separators, so only bare digits count; "2"
        // and above are accepted because index 0 is written with no number and index 1 as
        // "sheet2".
        if (!int.TryParse(rest, NumberStyles.None, CultureInfo.InvariantCulture, out int one) || one < 2)
            return null;
        // The key stores index + 1, so "|sheet3" gives index 2.
        return (key[..at], one - 1);
    }

    /// <summary>Sheet coordinates in mm for a paper of this size: the area left of the title strip, less
    /// the paper border, split into three columns and two rows, one cell per part.</summary>
    public static IReadOnlyDictionary<FrSheetPart, FrSlot> Layout(double width, double height, double titleStrip)
    {
        // Three equal columns of the view band (width less the title strip and the paper margins), two
        // equal rows of its height, so every cell is the same size.
        double w = (width - titleStrip - 30) / 3;
        // The 30 is the paper border on both sides, twice PaperBorderMm. On A3 with a 100 mm title
        // strip, cells are (420 - 100 - 30) / 3 ≈ 96.7 mm wide and (297 - 30) / 2 = 133.5 mm high.
        double h = (height - 30) / 2;
        // Row 0 starts at the border's y, so with y rising up the paper the sections and the cut
        // list sit in the bottom row and the plan, 3D and shape sit above them.
        FrSlot Cell(int col, int row) => new(PaperBorderMm + (col * w), PaperBorderMm + (row * h), w, h);
        return new Dictionary<FrSheetPart, FrSlot>
        {
            [FrSheetPart.Plan] = Cell(0, 1), [FrSheetPart.Iso] = Cell(1, 1), [FrSheetPart.Shape] = Cell(2, 1),
            [FrSheetPart.LongSection] = Cell(0, 0), [FrSheetPart.Section] = Cell(1, 0), [FrSheetPart.CutList] = Cell(2, 0),
        };
    }

    /// <summary>The value of ShKind for a part — the one word the template compares against.</summary>
    public static string KindOf(FrSheetPart part) => part switch
    {
        FrSheetPart.Plan => "plan",
        FrSheetPart.LongSection => "section-long",
        FrSheetPart.Section => "section",
        FrSheetPart.Iso => "iso",
        FrSheetPart.CutList => "schedule",
        _ => "shape",
    };

    /// <summary>The slots a drawing-layout template gave to this mode's sheet — the parts it placed with
    /// ShKind, in mm. A part the template left out does not exist on the sheet: the caller skips it.</summary>
    public static IReadOnlyDictionary<FrSheetPart, FrSlot> FromLayout(DlLayout layout) => Enum.GetValues<FrSheetPart>()
        .Where(p => layout.Of(KindOf(p)) != null)
        .ToDictionary(p => p, p => { var b = layout.Of(KindOf(p)); return b is null ? default : new FrSlot(b.X, b.Y, b.W, b.H); });

    /// <summary>Which sheet of a set each footing part goes on — the first template that placed the kind
    /// takes it.</summary>
    public static IReadOnlyDictionary<FrSheetPart, int> Assign(IReadOnlyList<DlLayout> set)
    {
        // TryAdd keeps the first sheet that placed a part, so a later template placing the same
        // kind never moves it.
        var at = new Dictionary<FrSheetPart, int>();
        for (int i = 0; i < set.Count; i++)
            foreach (var part in FromLayout(set[i]).Keys)
                at.TryAdd(part, i);
        return at;
    }

    /// <summary>Every footing sheet's parts at once, each from the sheet it was assigned to.</summary>
    public static IReadOnlyDictionary<FrSheetPart, FrSlot> FromLayouts(IReadOnlyList<DlLayout> set) =>
        Assign(set).ToDictionary(a => a.Key, a => FromLayout(set[a.Value])[a.Key]);

    /// <summary>Every part's detail ladder, read from the sheet each part was assigned to.</summary>
    public static IReadOnlyDictionary<FrSheetPart, IReadOnlyList<int>> StepsOf(IReadOnlyList<DlLayout> set) =>
        Assign(set).Where(a => StepsOf(set[a.Value]).ContainsKey(a.Key))
            .ToDictionary(a => a.Key, a => StepsOf(set[a.Value])[a.Key]);

    /// <summary>One layout's detail ladders, one per placed part other than the cut list; a part with an
    /// empty ladder is left out.</summary>
    public static IReadOnlyDictionary<FrSheetPart, IReadOnlyList<int>> StepsOf(DlLayout layout) =>
        Enum.GetValues<FrSheetPart>().Where(p => p != FrSheetPart.CutList && layout.Of(KindOf(p)) != null)
            .Select(p => (Part: p, Steps: DetailLayout.StepsOf(DlWork.Footing, layout.Of(KindOf(p)))))
            .Where(x => x.Steps.Count > 0).ToDictionary(x => x.Part, x => x.Steps);

    /// <summary>Raises the scale of each over-full part to the first step of its own ladder that is above
    /// its current scale and at which its drawing fits. Parts that must share a scale are then all set to
    /// the largest among them. Null when nothing changed.</summary>
    public static IReadOnlyDictionary<FrSheetPart, int>? FitScales(
        IReadOnlyDictionary<FrSheetPart, int> now,
        IReadOnlyCollection<FrSheetPart> over,
        IReadOnlyDictionary<FrSheetPart, IReadOnlyList<int>> steps,
        Func<FrSheetPart, int, double> fill)
    {
        // A copy of the current scales, so the caller's dictionary is left unchanged and is
        // compared against at the end.
        var raise = now.ToDictionary(p => p.Key, p => p.Value);
        foreach (var part in over)
            if (now.TryGetValue(part, out int scale) && steps.TryGetValue(part, out var moves)
                && moves.Cast<int?>().FirstOrDefault(k => k > scale && fill(part, k!.Value) <= 1.000000001) is { } next)
                raise[part] = next;

        // Parts that must stay at one scale together are all moved to the largest scale any of them has.
        int height = (from p in raise where FdFit.Locked.Contains(p.Key) select p.Value).DefaultIfEmpty(0).Max();
        // Locked parts are raised to the largest scale among them after the single raises, so one
        // part's raise carries the rest with it. With no locked part present the height is 0 and
        // nothing is touched.
        foreach (var part in raise.Keys.Where(FdFit.Locked.Contains).ToList()) raise[part] = height;
        // Null means no part's scale changed, including when the locked step only reset the same
        // values.
        return raise.All(p => now.TryGetValue(p.Key, out int was) && was == p.Value) ? null : raise;
    }
}
